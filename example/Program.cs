/*
 * Runs two demos in turn. A ModbusTcpMaster polls a local ModbusTcpDevice every 100 ms, and its
 * ReadAction decodes holding registers 1 and 2 into a Status. Writes then go through a
 * ModbusSession, and the AutoResetEvent shared with the poll callback lets the main thread wait
 * for a poll before it prints. After that a DotNetty server and client, whose handlers come from
 * AppInfo.Container, exchange one newline-framed line, and the client prints the echo.
 */
using System.Text;
using Autofac;
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using HybirdFrameworkCore.Autofac;
using HybirdFrameworkDriver.ModbusTcpMaster;
using HybirdFrameworkDriver.Session;
using HybirdFrameworkDriver.TcpClient;
using HybirdFrameworkDriver.TcpServer;
using ModbusDevice;
using Master = HybirdFrameworkDriver.ModbusTcpMaster.ModbusTcpMaster;

// Modbus: a master polls the device stand-in and decodes each block into a Status.
var device = new ModbusTcpDevice();
// Register 1 is property address 40001, so Speed reads 1200.
device.HoldingRegisters[1] = 1200;
// Only bit 0 is set, so Running is true and Alarm (bit 3) is false.
device.HoldingRegisters[2] = 0b0001;
var read = new AutoResetEvent(false);
Status status = new();
var master = new Master
{
    Port = device.Port,
    Duration = 100,
    ReadAction = m =>
    {
        // Runs on the master's poll thread; the four bytes of registers 1 and 2 line up with
        // Status's addresses 40001 and 40002.
        status = ModbusDecoder.Decode<Status>(m.BatchReadHolderRegister(1, 2)!);
        read.Set();
    }
};
Console.WriteLine($"modbus connected: {master.Connect()}");
read.WaitOne();
Console.WriteLine($"read: {status}");

var session = new ModbusSession(master);
session.Write(new ModbusProperty<ushort>(40001, value: 1500));
// Sets bit 3 of register 2 and leaves its other bits alone, so Running stays true and the next
// poll shows alarm=True.
session.Write(new ModbusProperty<bool>(40002, start: 3, type: ModbusDataType.Bit, value: true));
// The event may still hold a signal from a poll that finished before the writes, so a second wait
// lets a later poll report the written values.
read.WaitOne();
read.WaitOne();
Console.WriteLine($"read after write: {status}");
master.StopListen();
device.Stop();

// TCP: the server echoes each line back to the client.
var builder = new ContainerBuilder();
builder.RegisterType<EchoHandler>().AsSelf();
builder.RegisterType<PrintHandler>().AsSelf();
// Must be set before the server and client are created, since they resolve their handlers from it.
AppInfo.Container = builder.Build();
var server = new TcpServer<IServerHandler, LineDecoder, LineEncoder>();
server.Start(9000);
var client = new TcpClient<IClientHandler, LineDecoder, LineEncoder>();
client.InitBootstrap("127.0.0.1", 9000);
client.BaseConnect();
// Goes out as "hello\n", and the server answers "echo hello".
client.Channel!.WriteAndFlushAsync("hello");
// Result blocks until PrintHandler has seen the reply.
Console.WriteLine($"reply: {PrintHandler.Reply.Task.Result}");

// Dispose waits for DotNetty to shut the client's event loops down.
client.Dispose();
server.Dispose();
return 0;

/// <summary>
/// A block of two holding registers, 40001 and 40002.
/// </summary>
internal class Status
{
    public ModbusProperty<ushort> Speed { get; set; } = new(40001);

    public ModbusProperty<bool> Running { get; set; } = new(40002, start: 0, type: ModbusDataType.Bit);

    public ModbusProperty<bool> Alarm { get; set; } = new(40002, start: 3, type: ModbusDataType.Bit);

    public override string ToString() => $"speed={Speed.Value} running={Running.Value} alarm={Alarm.Value}";
}

/// <summary>
/// Marker type the server is built with; EchoHandler carries it.
/// </summary>
internal interface IServerHandler : IChannelHandler;

internal interface IClientHandler : IChannelHandler;

internal class LineDecoder : ByteToMessageDecoder
{
    protected override void Decode(IChannelHandlerContext context, IByteBuffer input, List<object> output)
    {
        int end = input.IndexOf(input.ReaderIndex, input.WriterIndex, (byte)'\n');
        // Without a newline the bytes stay buffered until more arrive.
        if (end < 0) return;
        // For example, with "hi\n" at reader index 0, end is 2, two bytes are read as "hi", and
        // then the newline is skipped.
        output.Add(input.ReadString(end - input.ReaderIndex, Encoding.UTF8));
        input.SkipBytes(1);
    }
}

internal class LineEncoder : MessageToByteEncoder<string>
{
    protected override void Encode(IChannelHandlerContext context, string message, IByteBuffer output) =>
        output.WriteBytes(Encoding.UTF8.GetBytes(message + "\n"));
}

internal class EchoHandler : SimpleChannelInboundHandler<string>, IServerHandler
{
    protected override void ChannelRead0(IChannelHandlerContext context, string message) =>
        context.WriteAndFlushAsync("echo " + message);
}

internal class PrintHandler : SimpleChannelInboundHandler<string>, IClientHandler
{
    /// <summary>
    /// Static so the top-level code can read it; TrySetResult keeps only the first reply.
    /// </summary>
    public static readonly TaskCompletionSource<string> Reply = new();

    protected override void ChannelRead0(IChannelHandlerContext context, string message) => Reply.TrySetResult(message);
}
