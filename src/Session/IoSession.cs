/*
 * Wraps one DotNetty channel as a session with a changeable Key, which SessionMgr uses to index
 * it, and a concurrent business map for data kept per connection. Send and Close start channel
 * operations without waiting for them to finish.
 */
using System.Collections.Concurrent;
using DotNetty.Transport.Channels;
using log4net;

namespace HybirdFrameworkDriver.Session;

public class IoSession
{
	private static readonly ILog Log;

	private readonly IChannel channel;

	private string? key;

	private readonly ConcurrentDictionary<string, object> businessMap;

	public IChannel Channel
	{
		get
		{
			return channel;
		}
	}

	private string Ip { get; }

	public string? Key
	{
		get
		{
			return key;
		}
		set
		{
			key = value;
		}
	}

	private bool Flag { get; set; }

	public ConcurrentDictionary<string, object> BusinessMap
	{
		get
		{
			return businessMap;
		}
	}

	public IoSession(IChannel channel)
	{
		businessMap = new ConcurrentDictionary<string, object>();
		this.channel = channel;
		// The remote address is read once, when the session is created.
		Ip = ChannelUtils.GetIp(channel);
	}

	public void Send(object buffer)
	{
		Channel.WriteAndFlushAsync(buffer);
	}

	public bool IsClosed()
	{
		// The session counts as closed unless its channel is both open and active, so a channel
		// that is open but not connected reports closed.
		if (Channel.Open && Channel.Active)
		{
			return false;
		}

		return true;
	}

	public void Close()
	{
		Channel?.CloseAsync();
	}

	static IoSession()
	{
		Log = LogManager.GetLogger(typeof(IoSession));
	}
}
