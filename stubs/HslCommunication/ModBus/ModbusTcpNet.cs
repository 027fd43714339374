// Stand-in for the HslCommunication library, which no package registry here serves: a small Modbus
// TCP client with the members ModbusTcpMaster calls. It speaks real Modbus TCP over one socket, one
// request at a time.
using System.Net.Sockets;

namespace HslCommunication.ModBus;

/// <summary>
/// Modbus TCP client. An address is the 0-based register or coil number, optionally after "x=N;"
/// naming the function code.
/// </summary>
public class ModbusTcpNet
{
    private const int ReceiveTimeout = 5000;

    private readonly string _ip;

    private readonly int _port;

    private readonly byte _station;

    private readonly object _lock = new();

    private Socket? _socket;

    private ushort _transactionId;

    public ModbusTcpNet(string ip, int port, byte station)
    {
        _ip = ip;
        _port = port;
        _station = station;
    }

    /// <summary>
    /// Unique per client.
    /// </summary>
    public string ConnectionId { get; } = Guid.NewGuid().ToString("N");

    public ByteTransform ByteTransform { get; } = new();

    public OperateResult ConnectServer()
    {
        try
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = ReceiveTimeout };
            socket.Connect(_ip, _port);
            _socket = socket;
            return new OperateResult(true, "success");
        }
        catch (Exception e)
        {
            return new OperateResult(false, e.Message);
        }
    }

    /// <summary>
    /// Reads length registers (function 3 unless the address names another) as sent, high byte first.
    /// </summary>
    public OperateResult<byte[]> Read(string address, ushort length)
    {
        OperateResult<byte[]> read = Request(address, 3, Word(length));
        return read.IsSuccess ? new OperateResult<byte[]>(read.Content[2..]) : read;
    }

    public OperateResult<bool> ReadBool(string address) => First(ReadBool(address, 1));

    public OperateResult<bool[]> ReadBool(string address, ushort length) => ReadBits(address, 1, length);

    public OperateResult<bool> ReadDiscrete(string address) => First(ReadDiscrete(address, 1));

    public OperateResult<bool[]> ReadDiscrete(string address, ushort length) => ReadBits(address, 2, length);

    /// <summary>
    /// Writes the registers held in value, high byte first (function 16 unless the address names another).
    /// </summary>
    public OperateResult Write(string address, byte[] value)
    {
        byte[] data = [..Word((ushort)(value.Length / 2)), (byte)value.Length, ..value];
        return Request(address, 16, data);
    }

    /// <summary>
    /// Writes one register (function 6 unless the address names another).
    /// </summary>
    public OperateResult Write(string address, ushort value) => Request(address, 6, Word(value));

    private OperateResult<bool[]> ReadBits(string address, byte function, ushort length)
    {
        OperateResult<byte[]> read = Request(address, function, Word(length));
        if (!read.IsSuccess)
        {
            return new OperateResult<bool[]>(read.Message);
        }

        return new OperateResult<bool[]>(Enumerable.Range(0, length)
            .Select(i => (read.Content[2 + i / 8] >> (i % 8) & 1) == 1).ToArray());
    }

    private static OperateResult<bool> First(OperateResult<bool[]> read) =>
        read.IsSuccess ? new OperateResult<bool>(read.Content[0]) : new OperateResult<bool>(read.Message);

    /// <summary>
    /// Sends one request and gives the reply's PDU, function code first.
    /// </summary>
    private OperateResult<byte[]> Request(string address, byte function, byte[] data)
    {
        lock (_lock)
        {
            try
            {
                string[] parts = address.Split(';');
                if (parts.Length > 1)
                {
                    function = byte.Parse(parts[0].Split('=')[1]);
                }

                _transactionId++;
                byte[] frame =
                [
                    ..Word(_transactionId), 0, 0, ..Word((ushort)(data.Length + 4)), _station, function,
                    ..Word(ushort.Parse(parts[^1])), ..data
                ];
                _socket!.Send(frame);
                byte[] header = Receive(7);
                byte[] pdu = Receive((header[4] << 8 | header[5]) - 1);
                if (pdu[0] >= 0x80)
                {
                    return new OperateResult<byte[]>($"modbus exception {pdu[1]} on function {function}");
                }

                return new OperateResult<byte[]>(pdu);
            }
            catch (Exception e)
            {
                return new OperateResult<byte[]>(e.Message);
            }
        }
    }

    private byte[] Receive(int length)
    {
        byte[] buffer = new byte[length];
        for (int read = 0; read < length;)
        {
            int count = _socket!.Receive(buffer, read, length - read, SocketFlags.None);
            if (count == 0)
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }

            read += count;
        }

        return buffer;
    }

    private static byte[] Word(ushort value) => [(byte)(value >> 8), (byte)value];
}

/// <summary>
/// Reads values from register bytes, high byte first.
/// </summary>
public class ByteTransform
{
    public ushort TransUInt16(byte[] buffer, int index) => (ushort)(buffer[index] << 8 | buffer[index + 1]);
}
