/*
 * Declares one contract: an implementer reports its integer register number.
 */
using HybirdFrameworkDriver.Common;

namespace HybirdFrameworkDriver.ModbusTcpMaster;

/// <summary>
/// 定义modbusTcpProperty功能
/// </summary>
public interface IModbusProperty
{
    public int GetRegisterNo();
}
