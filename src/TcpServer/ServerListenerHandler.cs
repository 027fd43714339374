/*
 * Server-side per-connection handler that keeps the server's session manager in step with channel
 * state. A session is registered when a channel becomes active and removed when it goes inactive,
 * after the server-supplied callback has run. Other events are logged and passed on, and an
 * exception closes the channel.
 */
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using log4net;
using System;
using HybirdFrameworkDriver.TcpClient;
using System.Net.Sockets;
using HybirdFrameworkCore.Autofac.Attribute;
using HybirdFrameworkDriver.Session;

namespace HybirdFrameworkDriver.TcpServer
{
    [ScopeAttribute("InstancePerDependency")]
    public class ServerListenerHandler<TH, TD, TE> : ChannelHandlerAdapter
        where TH : IChannelHandler
        where TD : ByteToMessageDecoder, new()
        where TE : ChannelHandlerAdapter, new()
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ServerListenerHandler<TH, TD, TE>));
        /// <summary>
        /// TcpServer sets this from its own ChannelInActiveAction each time a child channel is
        /// initialized; it may be null.
        /// </summary>
        public Action ChannelInActiveAction { get; set; }
        public TcpServer<TH, TD, TE> TcpServer { get; set; }
        public override void ChannelRegistered(IChannelHandlerContext context)
        {
            base.ChannelRegistered(context);
            log.Info("register " + context.Channel);
        }

        public override void ChannelUnregistered(IChannelHandlerContext context)
        {
            base.ChannelUnregistered(context);
            log.Info("unregister " + context.Channel);
        }

        public override void ChannelActive(IChannelHandlerContext context)
        {
            base.ChannelActive(context);
            TcpServer.SessionMgr.RegisterSession(context.Channel, new IoSession(context.Channel));
            log.Info("active " + context.Channel);
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            base.ChannelInactive(context);
            // This runs before UnregisterSession, so the callback executes while the channel's
            // session is still registered.
            ChannelInActiveAction?.Invoke();
            TcpServer.SessionMgr.UnregisterSession(context.Channel);
            log.Info("inactive " + context.Channel);
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            base.UserEventTriggered(context, evt);
            log.Info("UserEventTriggered " + context.Channel);
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            base.ExceptionCaught(context, exception);
            // The exception is forwarded first; the close is only started here, and when it
            // completes ChannelInactive fires and removes the session.
            context.Channel.CloseAsync();
            log.Info("exception " + context.Channel);
        }

    }
}
