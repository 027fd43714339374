namespace HybirdFrameworkDriver.ModbusTcpMaster;

/// <summary>
/// modbus数据类型
/// </summary>
public enum ModbusDataType
{
    /// <summary>
    /// 位寄存器
    /// </summary>
    Bit=0,
    
    /// <summary>
    /// 整数或浮点数寄存器
    /// </summary>
    Register=1
}
