// Stand-in for a Modbus TCP device: a plain slave on 127.0.0.1 that tests and the example run
// ModbusTcpMaster against. It answers functions 1, 2, 3, 4, 6 and 16 from its public arrays.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ModbusDevice;

/// <summary>
/// Modbus TCP slave with holding registers, input registers, coils and discrete inputs that a
/// caller can set and read. Other functions get exception 1, addresses out of range exception 2.
/// </summary>
public class ModbusTcpDevice
{
    private readonly TcpListener _listener;

    private readonly ConcurrentBag<TcpClient> _clients = new();

    public ushort[] HoldingRegisters { get; }

    public ushort[] InputRegisters { get; }

    public bool[] Coils { get; }

    public bool[] DiscreteInputs { get; }

    /// <summary>
    /// The port listened on; a port of 0 picks a free one.
    /// </summary>
    public int Port { get; }

    public ModbusTcpDevice(int port = 0, int size = 100)
    {
        HoldingRegisters = new ushort[size];
        InputRegisters = new ushort[size];
        Coils = new bool[size];
        DiscreteInputs = new bool[size];
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public void Stop()
    {
        _listener.Stop();
        foreach (TcpClient client in _clients)
        {
            client.Close();
        }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync();
                _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            while (true)
            {
                byte[] header = new byte[7];
                stream.ReadExactly(header);
                byte[] pdu = new byte[(header[4] << 8 | header[5]) - 1];
                stream.ReadExactly(pdu);
                byte[] reply = Answer(pdu);
                header[4] = (byte)((reply.Length + 1) >> 8);
                header[5] = (byte)(reply.Length + 1);
                stream.Write([..header, ..reply]);
            }
        }
        catch (Exception)
        {
            // The link was closed.
        }
        finally
        {
            client.Close();
        }
    }

    private byte[] Answer(byte[] pdu)
    {
        byte function = pdu[0];
        if (function is not (1 or 2 or 3 or 4 or 6 or 16))
        {
            return [(byte)(function | 0x80), 1];
        }

        int address = pdu[1] << 8 | pdu[2];
        int value = pdu[3] << 8 | pdu[4];
        int count = function == 6 ? 1 : value;
        int size = function switch
        {
            1 => Coils.Length,
            2 => DiscreteInputs.Length,
            4 => InputRegisters.Length,
            _ => HoldingRegisters.Length
        };
        if (address + count > size)
        {
            return [(byte)(function | 0x80), 2];
        }

        switch (function)
        {
            case 1:
            case 2:
            {
                bool[] bits = function == 1 ? Coils : DiscreteInputs;
                byte[] reply = new byte[2 + (count + 7) / 8];
                reply[0] = function;
                reply[1] = (byte)(reply.Length - 2);
                for (int i = 0; i < count; i++)
                {
                    if (bits[address + i])
                    {
                        reply[2 + i / 8] |= (byte)(1 << (i % 8));
                    }
                }

                return reply;
            }
            case 3:
            case 4:
            {
                ushort[] registers = function == 3 ? HoldingRegisters : InputRegisters;
                byte[] reply = new byte[2 + count * 2];
                reply[0] = function;
                reply[1] = (byte)(count * 2);
                for (int i = 0; i < count; i++)
                {
                    reply[2 + i * 2] = (byte)(registers[address + i] >> 8);
                    reply[3 + i * 2] = (byte)registers[address + i];
                }

                return reply;
            }
            default:
            {
                // Function 6 holds its value where function 16 holds its quantity; 16's values follow its byte count.
                for (int i = 0; i < count; i++)
                {
                    HoldingRegisters[address + i] = function == 6 ? (ushort)value : (ushort)(pdu[6 + i * 2] << 8 | pdu[7 + i * 2]);
                }

                return pdu[..5];
            }
        }
    }
}
