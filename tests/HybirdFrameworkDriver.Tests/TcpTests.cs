/*
 * Tests DotNetty's TcpServer and TcpClient with a newline codec and handler types resolved from
 * AppInfo.Container, which the static constructor fills once for the whole class. Each test
 * instance takes its own free port, and everything it starts goes into _started for Dispose.
 * Requests and replies are paired through ReplyHandler's static MsgCache by the number at the
 * start of each line, while ReplyHandler.Received keeps every line any client got, across tests.
 * The tests cover handler order, binding and releasing a port, session tracking, reconnecting,
 * idle close, and MsgCache on its own.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Common.Utilities;
using DotNetty.Handlers.Logging;
using DotNetty.Transport.Channels;
using HybirdFrameworkCore.Autofac;
using HybirdFrameworkCore.Autofac.Attribute;
using HybirdFrameworkDriver.Common;
using HybirdFrameworkDriver.Session;
using HybirdFrameworkDriver.TcpClient;
using HybirdFrameworkDriver.TcpServer;

namespace HybirdFrameworkDriver.Tests;

/// <summary>
/// The caller's part: a line decoder and encoder, and handlers registered in AppInfo.Container.
/// Messages are "id text"; each server handler appends its name and the last echoes the line back.
/// </summary>
public interface IServerHandler : IChannelHandler;

/// <summary>
/// Marker type of the client's handlers; ReplyHandler carries it.
/// </summary>
public interface IClientHandler : IChannelHandler;

public class LineDecoder : ByteToMessageDecoder
{
    protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
    {
        // FindLF stops at the first '\n'; ForEachByte gives its absolute index, or -1 when the
        // readable bytes hold none, and in that case they wait for more.
        int end = input.ForEachByte(ByteProcessor.FindLF);
        if (end < 0) return;
        // The length is counted from ReaderIndex, and the newline is skipped after it so the next
        // call starts on the next line.
        output.Add(input.ReadString(end - input.ReaderIndex, Encoding.UTF8));
        input.SkipBytes(1);
    }
}

public class LineEncoder : MessageToByteEncoder<string>
{
    protected override void Encode(IChannelHandlerContext context, string message, IByteBuffer output) =>
        output.WriteBytes(Encoding.UTF8.GetBytes(message + "\n"));
}

/// <summary>
/// Order -1 puts it ahead of the others, and the first test expects "first" to be added before
/// anything else.
/// </summary>
[Order(-1)]
public class FirstHandler : SimpleChannelInboundHandler<string>, IServerHandler
{
    /// <summary>
    /// Passes the extended line on to the next inbound handler instead of replying.
    /// </summary>
    protected override void ChannelRead0(IChannelHandlerContext context, string message) =>
        context.FireChannelRead(message + " first");
}

/// <summary>
/// Has no Order attribute; the expected "first unordered echo" places it between Order -1 and Order
/// 1.
/// </summary>
public class UnorderedHandler : SimpleChannelInboundHandler<string>, IServerHandler
{
    protected override void ChannelRead0(IChannelHandlerContext context, string message) =>
        context.FireChannelRead(message + " unordered");
}

[Order(1)]
public class EchoHandler : SimpleChannelInboundHandler<string>, IServerHandler
{
    /// <summary>
    /// The last handler writes instead of firing, so the line goes back through LineEncoder to the
    /// client.
    /// </summary>
    protected override void ChannelRead0(IChannelHandlerContext context, string message) =>
        context.WriteAndFlushAsync(message + " echo");
}

/// <summary>
/// Pairs each reply with its request by the id that starts it.
/// </summary>
public class ReplyHandler : SimpleChannelInboundHandler<string>, IClientHandler
{
    /// <summary>
    /// Static and shared by every client; a test adds its pair under the id before it sends.
    /// </summary>
    public static readonly MsgCache<string, string, string> Cache = new();

    /// <summary>
    /// Keeps every line in the order it arrived; the broadcast test counts "7 news" in it.
    /// </summary>
    public static readonly ConcurrentQueue<string> Received = new();

    protected override void ChannelRead0(IChannelHandlerContext context, string message)
    {
        Received.Enqueue(message);
        // The first word must parse as an int. "1 hello first unordered echo" finds the pair under
        // id 1, while a line with no pair, such as "7 news", is only queued.
        if (Cache.TryGetMsgId(int.Parse(message.Split(' ')[0]), out var pair)) pair!.SetResp(message);
    }
}

/// <summary>
/// Servers and clients log through log4net.config.
/// </summary>
public class TcpTests : IDisposable
{
    private readonly List<IDisposable> _started = new();

    /// <summary>
    /// A field initializer, so each test instance gets a different port.
    /// </summary>
    private readonly int _port = FreePort();

    /// <summary>
    /// Runs once before the class is first used, so servers and clients find their handlers in the
    /// container.
    /// </summary>
    static TcpTests()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<EchoHandler>().AsSelf();
        builder.RegisterType<UnorderedHandler>().AsSelf();
        builder.RegisterType<FirstHandler>().AsSelf();
        builder.RegisterType<ReplyHandler>().AsSelf();
        AppInfo.Container = builder.Build();
    }

    /// <summary>
    /// Binds port 0 so the system picks a free port, then releases it; ModbusTests uses it too.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private TcpServer<IServerHandler, LineDecoder, LineEncoder> StartServer(Action? channelInActiveAction = null)
    {
        // channelInActiveAction! hands null through when a test passes no action.
        var server = new TcpServer<IServerHandler, LineDecoder, LineEncoder>
        {
            ChannelInActiveAction = channelInActiveAction!, LogLevel = LogLevel.INFO
        };
        server.Start(_port);
        _started.Add(server);
        return server;
    }

    /// <summary>
    /// A client ready for BaseConnect; timeouts of 0 turn the idle check off.
    /// </summary>
    private TcpClient<IClientHandler, LineDecoder, LineEncoder> Client(int allTimeout = 0, Action? channelInactiveHandler = null)
    {
        var client = new TcpClient<IClientHandler, LineDecoder, LineEncoder> { LogLevel = LogLevel.INFO };
        client.InitBootstrap("localhost", _port, 0, 0, allTimeout, channelInactiveHandler);
        _started.Add(client);
        return client;
    }

    /// <summary>
    /// DotNetty takes its whole 15 second timeout to shut an event loop group down, so the clients
    /// are disposed in the background.
    /// </summary>
    public void Dispose()
    {
        foreach (IDisposable started in _started)
        {
            // With AutoReconnect on, a dropped link is reconnected, as a test below shows, so it
            // is turned off before closing.
            if (started is TcpClient<IClientHandler, LineDecoder, LineEncoder> client) client.AutoReconnect = false;
            Task.Run(started.Dispose);
        }
    }

    [Fact]
    public void MessagesPassEncoderDecoderAndHandlersInOrderBothWays()
    {
        StartServer();
        var client = Client();
        client.BaseConnect();
        // The pair is added under id 1 before the write so the reply can find it.
        var pair = new MsgPair<string, string> { Req = "1 hello" };
        ReplyHandler.Cache.AddByMsgId(1, pair);

        client.Channel!.WriteAndFlushAsync(pair.Req);

        // Each server handler adds its name in order and the last one echoes; GetResp waits up to
        // 5 s.
        Assert.Equal("1 hello first unordered echo", pair.GetResp(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void EachServerBindsAndReleasesItsOwnPort()
    {
        int firstPort = FreePort();
        var first = new TcpServer<IServerHandler, LineDecoder, LineEncoder>();
        _started.Add(first);
        first.Start(firstPort);
        var busy = new TcpServer<IServerHandler, LineDecoder, LineEncoder>();
        _started.Add(busy);
        // A second server on a bound port must fail.
        Assert.ThrowsAny<Exception>(() => busy.Start(firstPort));
        // The server started here on the test's own port is the one checked at the end.
        StartServer();

        first.Dispose();
        // Within a second of Dispose the port can be bound again.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try
            {
                var listener = new TcpListener(IPAddress.Any, firstPort);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }, 1000));

        // Past DotNetty's 15 second shutdown timeout, when the first server's groups have stopped.
        Thread.Sleep(16000);
        // A plain socket checks that the remaining server still runs its whole handler chain;
        // ReceiveTimeout makes ReadLine fail instead of hanging.
        using var socket = new System.Net.Sockets.TcpClient("localhost", _port);
        socket.ReceiveTimeout = 5000;
        var stream = socket.GetStream();
        stream.Write(Encoding.UTF8.GetBytes("2 still\n"));
        Assert.Equal("2 still first unordered echo", new StreamReader(stream).ReadLine());
    }

    [Fact]
    public void SessionsFollowTheLinks()
    {
        var inactive = new ManualResetEventSlim();
        var server = StartServer(inactive.Set);
        var client = Client();
        client.BaseConnect();
        // A second client, so the server holds two sessions while each client's own SessionMgr
        // holds one.
        Client().BaseConnect();
        Assert.True(SpinWait.SpinUntil(() => server.SessionMgr.GetSessionList().Count == 2, 5000));
        Assert.Single(client.SessionMgr.GetSessionList());
        // Sessions are first keyed by the channel id as a string.
        Assert.NotNull(client.SessionMgr.GetSession(client.Channel!.Id.ToString()));
        IoSession session = server.SessionMgr.GetSessionList()[0];
        Assert.Same(session, server.SessionMgr.GetSession(session.Channel.Id.ToString()));

        server.SessionMgr.ChangeSessionKey(session, "robot");
        // ChangeSessionKey drops the old key, so the channel id finds nothing.
        Assert.Null(server.SessionMgr.GetSession(session.Channel.Id.ToString()));
        server.SessionMgr.SetAttr(session, "count", 1);
        server.SessionMgr.SetAttr(session, "count", 2);
        // The second SetAttr does not replace the first value, and a missing attribute or key
        // reads as 0.
        Assert.Equal(1, server.SessionMgr.GetAttrByKey("robot", "count"));
        Assert.Equal(0, server.SessionMgr.GetAttrByKey("robot", "missing"));
        Assert.Equal(0, server.SessionMgr.GetAttrByKey("nobody", "count"));

        server.SessionMgr.Broadcast("7 news");
        // Both clients get the broadcast; id 7 has no pair, so the line is only queued.
        Assert.True(SpinWait.SpinUntil(() => ReplyHandler.Received.Count(m => m == "7 news") == 2, 5000));

        client.Channel.CloseAsync().Wait();
        Assert.True(inactive.Wait(5000));
        // Closing one client fires the server's inactive action and removes its session.
        Assert.True(SpinWait.SpinUntil(() => server.SessionMgr.GetSessionList().Count == 1, 5000));
    }

    [Fact]
    public void ClientReconnectsWhenTheServerDropsTheLink()
    {
        var server = StartServer();
        int connects = 0;
        bool? connectedWhenInactive = null;
        TcpClient<IClientHandler, LineDecoder, LineEncoder>? client = null;
        // client is captured before it is assigned; the handler reads Connected at the moment the
        // link goes down.
        client = Client(channelInactiveHandler: () => connectedWhenInactive = client!.Connected);
        client.AutoReconnect = true;
        client.ConnectedEventHandler += (_, connected) => Interlocked.Increment(ref connects);
        client.BaseConnect();
        // BaseConnect raises ConnectedEventHandler before it returns.
        Assert.Equal(1, connects);
        Assert.True(SpinWait.SpinUntil(() => server.SessionMgr.GetSessionList().Count == 1, 5000));

        // Closing the server side of the session drops the link.
        server.SessionMgr.GetSessionList()[0].Close();

        Assert.True(SpinWait.SpinUntil(() => connects == 2, 5000));
        // Connected is already false when the inactive handler runs, and true again after the
        // reconnect.
        Assert.False(connectedWhenInactive);
        Assert.True(client.Connected);
    }

    [Fact]
    public void ClientClosesAnIdleLink()
    {
        StartServer();
        var inactive = new ManualResetEventSlim();
        // A nonzero all-idle timeout with no traffic must close the link within the 5 s wait.
        var client = Client(allTimeout: 2, channelInactiveHandler: inactive.Set);
        client.BaseConnect();

        Assert.True(inactive.Wait(5000));
        Assert.False(client.Connected);
    }
}

/// <summary>
/// Checks that MsgCache keeps pairs by int message id and by key separately, and how MsgPair stores
/// a response.
/// </summary>
public class MsgCacheTests
{
    [Fact]
    public void MsgIdsStayApartFromKeysAndANewRequestClearsTheResponse()
    {
        var cache = new MsgCache<string, string, string>();
        var byId = new MsgPair<string, string>();
        var byKey = new MsgPair<string, string>();
        cache.AddByMsgId(1, byId);
        cache.Add("1", byKey);
        // RemoveMsgId(1) must leave the pair under the string key "1".
        cache.RemoveMsgId(1);
        Assert.False(cache.TryGetMsgId(1, out _));
        Assert.True(cache.TryGet("1", out var found));
        Assert.Same(byKey, found);

        byKey.SetResp("old");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal("old", byKey.GetResp(TimeSpan.FromSeconds(5)));
        // A response that is already set is returned at once, not after the timeout.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1));
        byKey.Req = "new";
        // Assigning Req clears the stored response.
        Assert.Null(byKey.GetResp());
    }
}
