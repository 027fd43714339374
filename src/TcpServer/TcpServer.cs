/*
 * Hosts a DotNetty TCP listener whose per-connection pipeline is built from the type parameters.
 * TE is the encoder, TD the decoder, and each container-registered service implementing TH is
 * added as a handler in Order attribute sequence. Start builds the bootstrap and blocks until the
 * port is bound. Each accepted socket then gets a fresh ServerListenerHandler that records its
 * session in SessionMgr. Dispose starts closing the listening channel and both event-loop groups
 * without waiting for them to finish.
 */
using HybirdFrameworkCore.Autofac;
using HybirdFrameworkCore.Autofac.Attribute;
using System;
using Autofac;
using Autofac.Core;
using DotNetty.Codecs;
using DotNetty.Handlers.Logging;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using log4net;
using HybirdFrameworkDriver.Session;
using System.Collections.Generic;
using System.Reflection;

namespace HybirdFrameworkDriver.TcpServer
{
    public class TcpServer<TH, TD, TE> : IDisposable
        where TH : IChannelHandler
        where TD : ByteToMessageDecoder, new()
        where TE : ChannelHandlerAdapter, new()
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(TcpServer<TH, TD, TE>));
        /// <summary>
        /// The constructor sets this to 9000, but Start always replaces it with its argument.
        /// </summary>
        private int port;
        private MultithreadEventLoopGroup bossGroup;
        private MultithreadEventLoopGroup workGroup;
        private ServerBootstrap bootstrap;
        private IChannel channel;
        public LogLevel? LogLevel { get; set; }
        public string LogName { get; set; }
        public Action ChannelInActiveAction { get; set; }
        public SessionMgr SessionMgr { get; private set; }

        public TcpServer()
        {
            port = 9000;
            SessionMgr = new SessionMgr();
        }
        public void InitBootstrap()
        {
            // Each call made with a log level adds another Log4Net provider to DotNetty's internal
            // logger factory.
            if (LogLevel != null)
            {
                DotNetty.Common.Internal.Logging.InternalLoggerFactory.DefaultFactory
                .AddProvider(new Microsoft.Extensions.Logging.Log4NetProvider());
            }

            // The boss group accepts connections and the work group serves the accepted child
            // channels; both are created afresh on each InitBootstrap call.
            bossGroup = new MultithreadEventLoopGroup();
            workGroup = new MultithreadEventLoopGroup();
            
            bootstrap = new ServerBootstrap();
            bootstrap
                //设置使用指定的线程池
                .Group(bossGroup, workGroup)
                //设置使用指定的通道
                //TCP为常用
                .Channel<TcpServerSocketChannel>()
                //设置通道的参数
                .Option(ChannelOption.SoKeepalive, true)
                ;

            if (LogLevel != null)
            {
                // nameof(GetType) is the literal text "GetType", so that becomes the logger name
                // when LogName is null.
                bootstrap.Handler(new LoggingHandler(LogName ?? nameof(GetType), LogLevel.Value));
            }


            // This runs once per accepted socket, so each connection gets its own listener handler
            // and resolves the TH handlers from the container again.
            bootstrap.ChildHandler(new ActionChannelInitializer<ISocketChannel>((t) =>
            {
                var handle = new ServerListenerHandler<TH, TD, TE>()
                {
                    ChannelInActiveAction = this.ChannelInActiveAction,
                    TcpServer = this
                };


                var pipeline = t.Pipeline;
                if (LogLevel != null)
                {
                    pipeline.AddLast(new LoggingHandler(LogName ?? nameof(GetType), LogLevel.Value));
                }
                // The pipeline order is logging, listener, idle-state, encoder, decoder, then the
                // TH handlers. Inbound bytes reach the handlers after the decoder, and outbound
                // messages from the handlers pass back through the encoder.
                pipeline.AddLast(handle);
                // Fires an all-idle event after 180 seconds with no reads or writes. The event
                // travels to the handlers added after this one, not to the listener handler placed
                // before it.
                pipeline.AddLast(new DotNetty.Handlers.Timeout.IdleStateHandler(0, 0, 180));
                //向管道的最后添加自定义的解码器

                AddEncoder(t, pipeline);
                AddDecoder(t, pipeline);
                AddHandlers(t, pipeline);
            }));
        }

        private void AddHandlers(ISocketChannel t, IChannelPipeline pipeline)
        {
            var handlerTypes = new List<Type>();
            foreach (var registration in AppInfo.Container.ComponentRegistry.Registrations)
            {
               
                foreach (var service in registration.Services)
                {
                    if (service is not TypedService typedService) continue;
                    if (IsHandlerService(typedService))
                        handlerTypes.Add(typedService.ServiceType);
                }
            }

            var handlers = new List<TH>();
            foreach (var type in handlerTypes)
            {
                handlers.Add((TH)AppInfo.Container.Resolve(type));
            }
            // A handler without OrderAttribute sorts as Order 0, so with one handler at Order 2
            // and one unmarked, the unmarked one goes first. List.Sort is unstable, so handlers
            // with equal Order have no fixed relative position.
            handlers.Sort((t, t2) =>
            {
                var attribute = t.GetType().GetCustomAttribute<OrderAttribute>();
                var attribute1 = t2.GetType().GetCustomAttribute<OrderAttribute>();
                var i = attribute?.Order ?? 0;
                var i1 = attribute1?.Order ?? 0;
                return i.CompareTo(i1);
            });
            foreach (var handler in handlers)
                pipeline.AddLast(handler);
        }

        private bool IsHandlerService(TypedService typedService)
        {
            // GetInterfaces includes inherited interfaces, so a service type matches when it
            // implements TH anywhere in its hierarchy.
            var interfaces = typedService.ServiceType.GetInterfaces();
            if (interfaces.Length == 0) return false;

            foreach (var @interface in interfaces)
                if (@interface == typeof(TH))
                    return true;
            return false;
        }
        private void AddEncoder(ISocketChannel t, IChannelPipeline pipeline)
        {
            pipeline.AddLast(new TE());
        }
        private void AddDecoder(ISocketChannel t, IChannelPipeline pipeline)
        {
            pipeline.AddLast(new TD());
        }
        public void Start(int port)
        {
            this.port = port;
            log.Info(" Start Listen");
            //初始化事件轮循
            this.InitBootstrap();
            // Waits for the bind, so a port already in use throws here.
            var bindAsync = bootstrap?.BindAsync(this.port);
            channel = bindAsync?.Result;
            log.Info($"netty success listen {this.port}");
        }

        public void Dispose()
        {
            log.Info($"{this} Dispose");
            channel?.CloseAsync();
            bossGroup?.ShutdownGracefullyAsync();
            workGroup?.ShutdownGracefullyAsync();
        }

    }
}
