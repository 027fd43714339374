using HybirdFrameworkCore.Const;
using HybirdFrameworkCore.Utils;
using HslCommunication;
using HslCommunication.ModBus;
using log4net;

namespace HybirdFrameworkDriver.ModbusTcpMaster;

/// <summary>
/// Wraps one HslCommunication Modbus TCP client with unit id 1; after a successful Connect a
/// background thread calls ReadAction every Duration milliseconds.
/// </summary>
public class ModbusTcpMaster
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ModbusTcpMaster));
    
    #region ModbusTcp客户端

    /// <summary>
    /// Set by StopListen and polled by the reader loop; it is not volatile, so the loop only sees
    /// the change on its next pass.
    /// </summary>
    private bool _exit;

    #region 属性
    /// <summary>
    /// ip地址
    /// </summary>
    public string Ip { get; set; } = "127.0.0.1";
    /// <summary>
    /// 端口号
    /// </summary>
    public int Port { get; set; } = 502;

    /// <summary>
    /// 高低字节序
    /// </summary>
    public EndingConst.ByteSeq ByteSeq { get; set; } = EndingConst.ByteSeq.BigEndian;
    /// <summary>
    /// 高低
    /// </summary>
    public EndingConst.WordSeq WordSeq { get; set; } = EndingConst.WordSeq.BigEndian;

    /// <summary>
    /// 自动读取的间隔
    /// </summary>
    public int Duration { get; set; } = 1000;

    /// <summary>
    /// 是否已经连接
    /// </summary>
    public bool Connected { get; set; } = false;

    /// <summary>
    /// 断线自动重连
    /// </summary>
    public bool AutoReConnect { get; set; } = false;

    /// <summary>
    /// connectId
    /// </summary>
    public string? connectId { get; set; }

    /// <summary>
    /// 具体的读寄存器的动作
    /// </summary>
    public MyReadAction ReadAction { get; set; } = null!;
    

    #endregion

    public delegate void MyReadAction(ModbusTcpMaster master);
    private ModbusTcpNet _modbusTcpClient=null!;
    private Thread? _readerThread;

    /// <summary>
    /// 连接服务器
    /// </summary>
    /// <returns>连接是否成功</returns>
    public bool Connect()
    {
        // Waits one Duration before every attempt, so with AutoReConnect the retries are spaced by
        // Duration instead of running in a tight loop.
        Thread.Sleep(Duration);
        log.Info($"begin to connect {Ip}:{Port}");
        try
        {
            // A client is created until one connects; after that Connect does nothing and just
            // returns the current Connected value.
            if (_modbusTcpClient==null || !Connected)
            {
               
                _modbusTcpClient = new ModbusTcpNet(Ip,Port,1);
                OperateResult connect = _modbusTcpClient.ConnectServer();
                connectId = _modbusTcpClient.ConnectionId;
                if (connect.IsSuccess)
                {
                    Connected = true;
                    log.Info($"connect {Ip}:{Port} success");
                    //添加读取动作
                StartListen();
                
                }
                else
                {
                    log.Info($"connect {Ip}:{Port} failed {connect.Message}");
                    // The retry is recursive and connects with a new client.
                    if (AutoReConnect)
                    {
                        return Connect();
                    }
                }
            }
        }
        catch (Exception e)
        {
            log.Error($"connect {Ip}:{Port} exception {e.Message}");
            if (AutoReConnect)
            {
                return Connect();
            }
        }
        return Connected;
    }

    /// <summary>
    /// 开启查询线程
    /// </summary>
    public void StartListen()
    {
        //停止上一个查询线程
        StopListen();
        //开启新的监听线程
        _exit = false;
        // Background thread, so it never keeps the process alive on its own.
        _readerThread = new Thread(ListenService)
        {
            IsBackground = true,
            Name = $"{Ip}:{Port}-reader-thread"
        };
        _readerThread.Start();
    }

    public void StopListen()
    {
        _exit = true;
        // Gives the previous reader loop time to see _exit before StartListen clears it; a loop
        // still running past this wait ends when it sees it is no longer the reader thread.
        Thread.Sleep(500);
    }

    private void ListenService()
    {
        // With no ReadAction the thread ends at once and nothing is polled.
        if (ReadAction != null)
            while (!_exit && _readerThread == Thread.CurrentThread)
            {
                try
                {
                    ReadAction.Invoke(this);
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
                Thread.Sleep(Duration);
            }
        log.Info("stop listen");
    }

    /// <summary>
    /// 立即发答一次查询请求
    /// </summary>
    public void Reset()
    {
        // Runs the read on the caller's thread, possibly at the same time as the background loop.
        ReadAction.Invoke(this);
    }

    #region ReadRegister

    /// <summary>
    /// 从线圈开始，批量读取寄存器数据
    /// </summary>
    /// <param name="registerNo">寄存器编号</param>
    /// <param name="start">开始的位置,以位为单位</param>
    /// <param name="length">读取的数量，以位为单位</param>
    /// <returns>返回读取到的数据</returns>
    public byte[]? ReadRegister(int registerNo, int start, int length)
    {
        // start is in bits and is turned into the offset of the word holding it: bit 17 gives word
        // 1, bit 16 gives word 1.
        start = start / 16;
        // length is turned into words, rounded up, so 20 bits becomes 2 and is then passed as the
        // word count to Read.
        length = (length % 16) == 0 ? (length / 16) : (length / 16 + 1);
        // "x=3;" selects function code 3, holding registers.
        OperateResult<byte[]> read = _modbusTcpClient.Read("x=3;" + (registerNo + start), (ushort)length);
        if (read.IsSuccess)
            return read.Content;
        else
            return null;
    }

    /// <summary>
    /// 从保持寄存器的起始地址批量读取
    /// </summary>
    /// <param name="registerNo">寄存器编号</param>
    /// <param name="length">读取的长度，以字节为单位</param>
    /// <returns></returns>
    public byte[]? BatchReadHolderRegister(int registerNo, int length)
    {
        // length goes straight to Read as the count, with no conversion from bytes.
        OperateResult<byte[]> read = _modbusTcpClient.Read("x=3;" + registerNo, (ushort)length);
        if (read.IsSuccess)
            return read.Content;
        else
            return null;
    }

    /// <summary>
    /// 从输入寄存器的起始地址批量读取
    /// </summary>
    /// <param name="registerNo">寄存器编号</param>
    /// <param name="length">读取的长度，以字节为单位</param>
    /// <returns></returns>
    public byte[]? BatchReadInputRegister(int registerNo, int length)
    {
        // "x=4;" selects function code 4, input registers.
        OperateResult<byte[]> read = _modbusTcpClient.Read("x=4;" + registerNo, (ushort)length);
        if (read.IsSuccess)
            return read.Content;
        else
            return null;
    }

    /// <summary>
    /// 读单个线圈
    /// </summary>
    /// <param name="address"></param>
    /// <returns></returns>
    public OperateResult<bool> ReadCoil(string address) => _modbusTcpClient.ReadBool(address);
    /// <summary>
    /// 批量读取线圈
    /// </summary>
    /// <param name="address"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public OperateResult<bool[]> ReadCoil(string address, ushort length)
    {
        return _modbusTcpClient.ReadBool(address, length);
    }

    /// <summary>
    /// 读取离散输入
    /// </summary>
    /// <param name="address"></param>
    /// <returns></returns>
    public OperateResult<bool> ReadDiscrete(string address)
    {
        return _modbusTcpClient.ReadDiscrete(address);
    }

    public OperateResult<bool[]> ReadDiscrete(string address, ushort length)
    {
        return _modbusTcpClient.ReadDiscrete(address, length);
    }
    #endregion

    #region WriteRegister
    /// <summary>
    /// 写寄存器
    /// </summary>
    /// <param name="address"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public OperateResult Write(string address, byte[] value)
    {
        return _modbusTcpClient.Write(address, value);
    }

    public bool WriteValue<T>(ModbusProperty<T> property)
    {
        T? val = property.Value;
        // A null value is refused before any conversion or bus access.
        if (val == null)
        {
            log.Warn($"write property{property.RegisterNo} null value");
            return false;
        }

        bool success = false;
        ModbusDataType type = property.Type;
        int start = property.Start;
        int length = property.Length;
        // RegisterNo is written in the 4xxxx form; 40001 becomes protocol address 1.
        int registerNo = property.RegisterNo - 40000;
        byte[] bytes = BitUtls.Value2Bytes(val,property.Scale,property.Offset);
        switch (type)
        {
            case ModbusDataType.Register:
            {
                // Fewer bytes than the property's Length in registers; bytes larger than Length*2
                // are not written and the method returns false.
                if (bytes.Length<length*2)
                {
                    // A single byte shares a register with its neighbour, so the register is read,
                    // one half replaced, and written back; a write in between from elsewhere would
                    // be lost.
                    if (typeof(T) ==typeof(byte))
                    {
                        
                        OperateResult<byte[]> read = _modbusTcpClient.Read("x=3;" + registerNo, 1);
                        if (read.IsSuccess)
                        {
                            if (ByteSeq==EndingConst.ByteSeq.BigEndian)
                            {
                                // Big-endian puts the low byte second, so index 1 holds the low
                                // half.
                                read.Content[1] = bytes[0];
                            }
                            else
                            {
                                read.Content[0] = bytes[0];
                            }
                            OperateResult result = _modbusTcpClient.Write("x=16;" + registerNo, read.Content);

                            success = result.IsSuccess;

                        }
                    }
                    else
                    {
                        byte[] orderedBytes = BitUtls.ProcessEnding(bytes,ByteSeq,WordSeq);
                        OperateResult result = _modbusTcpClient.Write("x=16;"+registerNo, orderedBytes);
                        
                        success = result.IsSuccess;
                    }
                }
                else if (bytes.Length==length*2)
                {
                    byte[] orderedBytes = BitUtls.ProcessEnding(bytes,ByteSeq,WordSeq);
                    OperateResult result = _modbusTcpClient.Write("x=16;" + registerNo, orderedBytes);
                    success = result.IsSuccess;
                }
                break;
            }
            case ModbusDataType.Bit:
            {
                // Bit properties use Start as the bit index inside the register.
                success = WriteRegisterOneBit(registerNo, start, Convert.ToBoolean(val));
                break;
            }
        }
        return success;

    }

    /// <summary>
    /// 修改屏幕地址寄存器其中某个bit位
    /// </summary>
    /// <param name="addr"></param>
    /// <param name="location"></param>
    /// <param name="boolResult"></param>
    /// <returns></returns>
    public bool WriteRegisterOneBit(int addr, int location, bool boolResult)
    {
        // Checks only the Connected flag, not the live socket state.
        if (!Connected)
        {
            return false;
        }
        bool result = false;
        // The placeholder values are overwritten before use whenever a write happens.
        ushort value = 0x1234;
        ushort mask = 0x1234;
        // Read-modify-write of one register; a change made on the device between the read and the
        // write is overwritten.
        OperateResult<byte[]> read = _modbusTcpClient.Read("x=3;" + addr, 1);
        if (read.IsSuccess)
            if (location >= 0 && location <= 15)
            {
                value = _modbusTcpClient.ByteTransform.TransUInt16(read.Content, 0);
                if (boolResult)
                {
                    // Example: location 3 gives mask 0x0008 to set; clearing uses ~mask, 0xFFF7.
                    mask = (ushort) (1 << location);
                    value |= mask;
                }
                else
                {
                    mask = (ushort) ~(1 << location);
                    value &= mask;
                }

                // "x=6;" writes a single register with function code 6.
                OperateResult write = _modbusTcpClient.Write("x=6;" + addr, value);
                    
                if (write.IsSuccess)
                    result = true;
            }
        return result;
    }

    #endregion


    #endregion
}
