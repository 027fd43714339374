/*
 * Connects as a DotNetty TCP client to one host and port and keeps retrying until a channel opens.
 * InitBootstrap must run first: it stores the idle timeouts and builds the bootstrap. The
 * bootstrap's initializer builds each new channel's pipeline and takes the TH handlers from the
 * Autofac container, ordered by OrderAttribute. BaseConnect blocks its caller, lets one connector
 * in at a time under a lock, and raises ConnectedEventHandler when it succeeds. Close and Dispose
 * close the channel and shut down the event loop group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using DotNetty.Codecs;
using DotNetty.Common.Internal.Logging;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using HybirdFrameworkCore.Autofac;
using HybirdFrameworkCore.Autofac.Attribute;
using HybirdFrameworkDriver.Session;
using log4net;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace HybirdFrameworkDriver.TcpClient;

/// <summary>
/// TCP client whose pipeline gets, per channel, an idle check, a ClientListenerHandler, a TE encoder,
/// a TD decoder and the registered handlers. TH selects which registered services count as
/// handlers, and TD must be a decoder with a parameterless constructor.
/// </summary>
public class TcpClient<TH, TD, TE> : IDisposable where TH : IChannelHandler where TD : ByteToMessageDecoder, new() where TE : ChannelHandlerAdapter, new()
{
	private static readonly ILog Log;

	[JsonIgnore]
	public IChannel? Channel { get; set; }

	public bool Connected { get; set; }

	public string? Host { get; set; }

	public int Port { get; set; }

	public bool AutoReconnect { get; set; }

	public DotNetty.Handlers.Logging.LogLevel? LogLevel { get; set; }

	public string? LogName { get; set; }

	public int ConnectTimes { get; set; }

	[JsonIgnore]
	private Bootstrap? bootstrap;

	[JsonIgnore]
	private IEventLoopGroup? eventLoopGroup;

	/// <summary>
	/// Read, write and all-idle seconds, in that order, set by InitBootstrap and read each time a
	/// channel is initialized.
	/// </summary>
	private int[] timeouts;

	public event EventHandler<bool>? ConnectedEventHandler;

	public SessionMgr SessionMgr { get; private set; }

	/// <summary>
	/// Stores the host and timeouts and builds the bootstrap. It does not connect, so call this
	/// before BaseConnect or bootstrap is null. The timeouts, in seconds, set each channel's idle check.
	/// </summary>
	public void InitBootstrap(string host, int port, int readTimeout = 10, int writeTimeout = 10, int allTimeout = 10, Action? channelInactiveHandler = null)
	{
		Log.Info($"InitBootstrap {host},{port}");
		Host = host;
		Port = port;
		timeouts[0] = readTimeout;
		timeouts[1] = writeTimeout;
		timeouts[2] = allTimeout;
		// DotNetty's internal logging gets a Log4NetProvider only when a log level is set.
		if (LogLevel.HasValue)
		{
			InternalLoggerFactory.DefaultFactory.AddProvider(new Log4NetProvider());
		}

		bootstrap = new Bootstrap();
		eventLoopGroup = new MultithreadEventLoopGroup();
		bootstrap.Group(eventLoopGroup).Channel<TcpSocketChannel>()
			.Option(ChannelOption.TcpNodelay, true)
			.Handler(new ActionChannelInitializer<ISocketChannel>(t =>
			{
				// Like TcpServer's child pipeline: optional logging, then the idle check before the
				// listener that closes the link on its IdleStateEvent, then TE, TD and the TH handlers.
				IChannelPipeline pipeline = t.Pipeline;
				if (LogLevel.HasValue)
				{
					// nameof(GetType) is the literal text "GetType", which is used when LogName is
					// null.
					pipeline.AddLast(new DotNetty.Handlers.Logging.LoggingHandler(LogName ?? nameof(GetType), LogLevel.Value));
				}

				pipeline.AddLast(new DotNetty.Handlers.Timeout.IdleStateHandler(timeouts[0], timeouts[1], timeouts[2]));
				pipeline.AddLast(new ClientListenerHandler<TH, TD, TE>(this, channelInactiveHandler!));
				AddEncoder(pipeline);
				AddDecoder(pipeline);
				AddHandlers(pipeline);
			}));
	}

	private void AddEncoder(IChannelPipeline pipeline)
	{
		pipeline.AddLast(new TE());
	}

	private void AddDecoder(IChannelPipeline pipeline)
	{
		pipeline.AddLast(new TD());
	}

	private void AddHandlers(IChannelPipeline pipeline)
	{
		List<Type> handlerTypes = new List<Type>();
		// Runs each time a channel is initialized, so the registry is scanned and handlers are
		// resolved again for every connection.
		foreach (IComponentRegistration registration in AppInfo.Container.ComponentRegistry.Registrations)
		{
			foreach (Autofac.Core.Service service in registration.Services)
			{
				if (service is TypedService typedService && IsHandlerService(typedService))
				{
					handlerTypes.Add(typedService.ServiceType);
				}
			}
		}

		List<TH> handlers = new List<TH>();
		foreach (Type type in handlerTypes)
		{
			handlers.Add((TH)AppInfo.Container.Resolve(type));
		}

		// Handlers without OrderAttribute count as 0 and lower orders go earlier, so orders 2,
		// none and -1 end up as -1, none, 2. List.Sort is not stable, so handlers with equal
		// orders can come in any sequence.
		handlers.Sort((t, a) => (t.GetType().GetCustomAttribute<OrderAttribute>()?.Order ?? 0).CompareTo(a.GetType().GetCustomAttribute<OrderAttribute>()?.Order ?? 0));
		foreach (TH handler in handlers)
		{
			pipeline.AddLast(handler);
		}
	}

	private bool IsHandlerService(TypedService typedService)
	{
		// Only interfaces that the service type implements count; a service registered as the TH
		// interface itself does not match, since an interface type does not list itself.
		Type[] interfaces = typedService.ServiceType.GetInterfaces();
		if (interfaces?.Length > 0)
		{
			foreach (Type type in interfaces)
			{
				if (type == typeof(TH))
				{
					return true;
				}
			}
		}

		return false;
	}

	public void Reconnect()
	{
		BaseConnect();
	}

	public void BaseConnect()
	{
		IChannel? channel = Channel;
		// A connect is tried only when the channel is missing, closed, inactive or not writable;
		// otherwise the existing channel stays.
		if (channel == null || !channel.Open || !channel.Active || !channel.IsWritable)
		{
			// If Connected is still true while the channel is unusable, the call only logs and
			// returns, so Connected must be cleared before a reconnect can happen.
			if (!Connected)
			{
				lock (this)
				{
					// Checked again under the lock, so a caller that waited for it finds Connected
					// true and does not connect a second time.
					if (!Connected)
					{
						Connected = false;
						Log.Info($"begin to connect {Host}:{Port}");
						// Tries again every second with no limit. The one-second sleep also runs
						// once after the connect that succeeds.
						while (!Connected)
						{
							try
							{
								ConnectTimes++;
								Task<IChannel> task = bootstrap!.ConnectAsync(Host!, Port);
								// Result blocks the caller; a failed connect surfaces as an
								// exception that the catch below handles.
								Channel = task.Result;
								Connected = Channel!.Open;
								if (Connected)
								{
									Log.Info("tcp client hashcode=" + GetHashCode());
									ConnectTimes = 0;
									ConnectedEventHandler?.Invoke(this, Connected);
								}
							}
							catch (Exception ex)
							{
								Log.Info($"connect {Host}:{Port} {ex.StackTrace}");
								Connected = false;
							}

							Log.Info($"connect {Host}:{Port} times={ConnectTimes} {Connected}");
							Thread.Sleep(1000);
						}
					}
					else
					{
						Log.Info($"other task is connecting {Host}:{Port}");
					}
				}
				return;
			}
			Log.Info($"other task is connecting {Host}:{Port}");
			return;
		}
		Log.Info($"channel {Channel!.Id} {Host}:{Port} is opened");
	}

	public void Close()
	{
		// Blocks until the channel has closed and the event loop threads have shut down.
		Channel?.CloseAsync().Wait();
		Channel?.CloseCompletion.Wait();
		eventLoopGroup?.ShutdownGracefullyAsync().Wait();
	}

	public void Dispose()
	{
		Close();
		Connected = false;
	}

	public TcpClient()
	{
		timeouts = new int[3];
		SessionMgr = new SessionMgr();
	}

	static TcpClient()
	{
		Log = LogManager.GetLogger(typeof(TcpClient<TH, TD, TE>));
	}
}
