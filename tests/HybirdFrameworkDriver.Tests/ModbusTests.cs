/*
 * Tests ModbusTcpMaster, ModbusDecoder and ModbusSession against a ModbusTcpDevice on loopback.
 * xUnit builds a new instance for each test, so each test gets its own device on a free port, with
 * 100 entries of each kind, and Dispose stops it. The tests pin down the polling loop (start,
 * stop, waiting after a failure, a single reader after a restart), failed and retried connects,
 * raw reads, writes in both byte and word orders, bit writes, refused values, block decoding and
 * the session wrapper. As the writes show, property address 40001 is holding register 1.
 */
using HybirdFrameworkCore.Const;
using HybirdFrameworkDriver.ModbusTcpMaster;
using HybirdFrameworkDriver.Session;
using ModbusDevice;

namespace HybirdFrameworkDriver.Tests;

/// <summary>
/// Runs ModbusTcpMaster against the device stand-in on loopback.
/// </summary>
public class ModbusTests : IDisposable
{
    private readonly ModbusTcpDevice _device = new();

    private ModbusTcpMaster.ModbusTcpMaster Connect(ModbusTcpMaster.ModbusTcpMaster.MyReadAction? readAction = null)
    {
        // Duration 10 keeps polls quick; readAction! passes null through when a test needs no
        // polling.
        var master = new ModbusTcpMaster.ModbusTcpMaster { Port = _device.Port, Duration = 10, ReadAction = readAction! };
        Assert.True(master.Connect());
        return master;
    }

    public void Dispose() => _device.Stop();

    [Fact]
    public void ConnectStartsReaderUntilStopListen()
    {
        var seen = new List<byte>();
        var master = Connect(m =>
        {
            // Index 1 is the low byte of register 0, so writing 7 there shows up as 7.
            lock (seen) seen.Add(m.BatchReadHolderRegister(0, 1)![1]);
        });
        // More than one read shows that the action repeats.
        Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Count > 1; }, 5000));
        _device.HoldingRegisters[0] = 7;
        Assert.True(SpinWait.SpinUntil(() => { lock (seen) return seen.Contains(7); }, 5000));

        master.StopListen();
        int count;
        lock (seen) count = seen.Count;
        // At a 10 ms poll, a loop that was still running would add reads within 200 ms, so the
        // count must stay the same.
        Thread.Sleep(200);
        lock (seen) Assert.Equal(count, seen.Count);
    }

    [Fact]
    public void ReaderWaitsAfterAFailureAndARestartLeavesOneReader()
    {
        var readers = new List<Thread>();
        var read = new AutoResetEvent(false);
        var master = Connect(_ =>
        {
            lock (readers) readers.Add(Thread.CurrentThread);
            read.Set();
            throw new IOException("device gone");
        });
        Thread.Sleep(200);
        // At 10 ms a poll, 200 ms allows about 20 polls; the bound of 40 checks that a throwing
        // action does not make the loop spin, and the bound of 1 that it ran at all.
        lock (readers) Assert.InRange(readers.Count, 1, 40);

        // Restarted right after a read, so the old loop is still asleep when StartListen returns.
        master.Duration = 800;
        read.WaitOne();
        // Two waits make sure at least one read has run after Duration became 800, which puts the
        // old loop into the long sleep.
        read.WaitOne();
        master.StartListen();
        lock (readers) readers.Clear();
        Thread.Sleep(1000);
        // Only one thread may call the action in the second after the restart.
        lock (readers) Assert.Single(readers.Distinct());
        master.StopListen();
    }

    [Fact]
    public void ConnectToClosedPortFailsOrRetriesWithAutoReConnect()
    {
        // Nothing listens on a freshly freed port, so a plain Connect returns false.
        Assert.False(new ModbusTcpMaster.ModbusTcpMaster { Port = TcpTests.FreePort(), Duration = 1 }.Connect());

        int port = TcpTests.FreePort();
        var master = new ModbusTcpMaster.ModbusTcpMaster { Port = port, Duration = 100, AutoReConnect = true };
        // LongRunning because Connect blocks while it retries.
        Task<bool> connect = Task.Factory.StartNew(master.Connect, TaskCreationOptions.LongRunning);
        Thread.Sleep(300);
        // The device appears on the port only after 300 ms, and the retrying Connect must then
        // succeed.
        var device = new ModbusTcpDevice(port);
        Assert.True(connect.Wait(5000) && connect.Result);
        device.Stop();
    }

    [Fact]
    public void ReadsRegistersCoilsAndDiscreteInputs()
    {
        _device.HoldingRegisters[2] = 0x1234;
        _device.HoldingRegisters[3] = 0x5678;
        _device.InputRegisters[1] = 0xABCD;
        _device.Coils[3] = true;
        _device.DiscreteInputs[4] = true;
        var master = Connect();

        // Bytes come back as sent, high byte first.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, master.BatchReadHolderRegister(2, 2));
        Assert.Equal(new byte[] { 0xAB, 0xCD }, master.BatchReadInputRegister(1, 1));
        // Bit 20 lies in word 1 past register 1; 20 bits read as 2 words.
        Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, master.ReadRegister(1, 20, 20));
        // Coil addresses are 0-based strings, so "3" is Coils[3].
        Assert.True(master.ReadCoil("3").Content);
        Assert.Equal(new[] { false, false, false, true, false }, master.ReadCoil("0", 5).Content);
        Assert.True(master.ReadDiscrete("4").Content);
        Assert.Equal(new[] { false, false, false, false, true }, master.ReadDiscrete("0", 5).Content);
        // Past the device's 100 registers the device answers exception 2.
        Assert.Null(master.BatchReadHolderRegister(99, 2));
    }

    [Fact]
    public void WriteValueWritesRegistersInTheDeviceOrder()
    {
        var master = Connect();

        // 513 is 0x0201 and lands in HoldingRegisters[1].
        Assert.True(master.WriteValue(new ModbusProperty<ushort>(40001, value: 513)));
        Assert.Equal(513, _device.HoldingRegisters[1]);

        // 3.14159274f has the bits 0x40490FDB, written high word first across registers 2 and 3.
        Assert.True(master.WriteValue(new ModbusProperty<float>(40002, length: 2, value: 3.14159274f)));
        Assert.Equal(new ushort[] { 0x4049, 0x0FDB }, _device.HoldingRegisters[2..4]);

        master.ByteSeq = EndingConst.ByteSeq.LittleEndian;
        master.WordSeq = EndingConst.WordSeq.LittleEndian;
        Assert.True(master.WriteValue(new ModbusProperty<float>(40002, length: 2, value: 3.14159274f)));
        // Byte swap and word reversal together turn 40 49 0F DB into DB 0F 49 40, which gives the
        // registers DB0F and 4940.
        Assert.Equal(new ushort[] { 0xDB0F, 0x4940 }, _device.HoldingRegisters[2..4]);
    }

    [Fact]
    public void WriteValueOfAByteKeepsTheHighHalf()
    {
        _device.HoldingRegisters[5] = 0xAB00;
        var master = Connect();

        Assert.True(master.WriteValue(new ModbusProperty<byte>(40005, value: 0x12)));
        // Only the low byte takes the value; the high byte 0xAB set before the write must survive.
        Assert.Equal(0xAB12, _device.HoldingRegisters[5]);
    }

    [Fact]
    public void BitWritesChangeOneBit()
    {
        _device.HoldingRegisters[6] = 0x00F0;
        var master = Connect();

        Assert.True(master.WriteValue(new ModbusProperty<bool>(40006, start: 2, type: ModbusDataType.Bit, value: true)));
        // Setting bit 2 of 0x00F0 gives 0x00F4, with the other bits kept.
        Assert.Equal(0x00F4, _device.HoldingRegisters[6]);
        // Takes raw register 6 and bit 4, not a 4xxxx address; clearing bit 4 of 0x00F4 gives
        // 0x00E4.
        Assert.True(master.WriteRegisterOneBit(6, 4, false));
        Assert.Equal(0x00E4, _device.HoldingRegisters[6]);
    }

    [Fact]
    public void WriteValueRefusesNullAndTooLargeValues()
    {
        _device.HoldingRegisters[1] = 9;
        var master = Connect();

        // A property with no value, and below it a four-byte float with no length given, are both
        // refused and leave register 1 at 9.
        Assert.False(master.WriteValue(new ModbusProperty<string>(40001)));
        Assert.False(master.WriteValue(new ModbusProperty<float>(40001, value: 1.5f)));
        Assert.Equal(9, _device.HoldingRegisters[1]);
    }

    /// <summary>
    /// Addresses run from 100, so in Decode's byte array address 100 starts at byte 0 and each
    /// later register starts two bytes further on.
    /// </summary>
    private class Block
    {
        public ModbusProperty<ushort> Count { get; set; } = new(100);

        public ModbusProperty<float> Temperature { get; set; } = new(101, length: 2, scale: 0.1, round: 1, offset: -40);

        public ModbusProperty<bool> Alarm { get; set; } = new(103, start: 3, type: ModbusDataType.Bit);

        public ModbusProperty<byte> Level { get; set; } = new(104, start: 8);

        public ModbusProperty<int> Total { get; set; } = new(105, length: 2);
    }

    [Fact]
    public void DecodeReadsEachPropertyFromTheBlock()
    {
        // Traced: 0x0102 is Count; 0x44164000 is the float 601, and 601 * 0.1 - 40 = 20.1; 0x0008
        // has bit 3 set; the high byte of 0x7F01 is 0x7F; 0xFFFE7960 read as an int is -100000.
        byte[] bytes = { 0x01, 0x02, 0x44, 0x16, 0x40, 0x00, 0x00, 0x08, 0x7F, 0x01, 0xFF, 0xFE, 0x79, 0x60 };

        Block block = ModbusDecoder.Decode<Block>(bytes);

        Assert.Equal(0x0102, block.Count.Value);
        Assert.Equal(20.1f, block.Temperature.Value);
        Assert.True(block.Alarm.Value);
        Assert.Equal(0x7F, block.Level.Value);
        Assert.Equal(-100000, block.Total.Value);
    }

    [Fact]
    public void SessionWritesAndReadsThroughTheMaster()
    {
        var master = Connect();
        var session = new ModbusSession(master);

        // The session is keyed by the master's connectId.
        Assert.Equal(master.connectId, session.Key);
        Assert.True(session.Write(new ModbusProperty<ushort>(40010, value: 99)));
        Assert.Equal(99, _device.HoldingRegisters[10]);
        // Reads raw register 10 back, high byte first.
        Assert.Equal(new byte[] { 0, 99 }, session.Read(10, 1));
    }
}
