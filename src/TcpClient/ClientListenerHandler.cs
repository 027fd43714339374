/*
 * Tracks the lifecycle of one client-side connection. When the channel becomes active it registers
 * a session with the owning client's session manager. When the channel goes inactive it closes the
 * channel, drops the session, marks the client disconnected, runs the supplied callback and, if
 * auto-reconnect is on, starts a reconnect. An idle-state event closes the channel, which then
 * goes through the same inactive path.
 */
using System;
using System.Threading.Tasks;
using DotNetty.Codecs;
using DotNetty.Handlers.Timeout;
using DotNetty.Transport.Channels;
using log4net;
using HybirdFrameworkDriver.Session;

namespace HybirdFrameworkDriver.TcpClient
{
    public class ClientListenerHandler<TH, TD, TE> : ChannelHandlerAdapter
        where TH : IChannelHandler
        where TD : ByteToMessageDecoder, new()
        where TE : ChannelHandlerAdapter, new()

    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ClientListenerHandler<TH, TD, TE>));

        /// <summary>
        /// Optional callback that runs after the session is removed and Connected is cleared; a
        /// null value is skipped.
        /// </summary>
        private Action ChannelInactiveHandler { get; set; }

        public ClientListenerHandler(TcpClient<TH, TD, TE> client, Action channelInactiveHandler)
        {
            Client = client;
            ChannelInactiveHandler = channelInactiveHandler;
        }

        public TcpClient<TH, TD, TE> Client { get; set; }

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
            // The session is keyed by the channel, the same key that ChannelInactive uses to
            // unregister it.
            Client.SessionMgr.RegisterSession(context.Channel, new IoSession(context.Channel));
            log.Info("active " + context.Channel);
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            base.ChannelInactive(context);
            log.Info("inactive " + context.Channel);
            //关闭连接
            context.Channel.CloseAsync().Wait();
            //等待连接关闭
            context.Channel.CloseCompletion.Wait();
            //管理去除掉key
            Client.SessionMgr.UnregisterSession(context.Channel);
            // This is cleared only after the session has been removed, so the callback below sees
            // a disconnected client with no session.
            Client.Connected = false;
            ChannelInactiveHandler?.Invoke();
             
            // The property pattern is false when Client is null. Reconnect runs on the thread
            // pool, so this event-loop callback, which has already blocked on the close, does not
            // wait for the new connection.
            if (Client is { AutoReconnect: true })
            {
                log.Info($"inactive begin reconnect {Client.Host}:{Client.Port}");
                Task.Run(Reconnect);
            }
        }

        public override void UserEventTriggered(IChannelHandlerContext context, object evt)
        {
            log.Info($"channel {context.Channel.Id} {context.Channel.GetSessionBy().Key} {evt}");
            // Closing the channel here raises ChannelInactive, which does the session cleanup and
            // any reconnect.
            if (evt is IdleStateEvent)
            {
                log.Info($"channel {context.Channel.Id} {context.Channel.GetSessionBy().Key} timeout close");
                // 关闭连接
                context.Channel.CloseAsync().Wait();
                // 等待连接关闭
                context.Channel.CloseCompletion.Wait();

            }

            base.UserEventTriggered(context, evt);
            log.Info("UserEventTriggered " + context.Channel);

        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            base.ExceptionCaught(context, exception);
            context.Channel.CloseAsync();
            log.Info("exception " + context.Channel);
        }

        private void Reconnect()
        {
            Client.Reconnect();
        }

    }
}
