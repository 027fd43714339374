/*
 * Describes one value inside a Modbus register block: its register, bit start, length and data
 * type, how it is scaled, rounded and offset, and the Value that ModbusDecoder writes back.
 */
namespace HybirdFrameworkDriver.ModbusTcpMaster;

public class ModbusProperty<T> : IModbusProperty
{
	public int RegisterNo { get; set; }

	public int Start { get; set; }

	public int Length { get; set; }

	public ModbusDataType Type { get; set; }

	public double Scale { get; set; }

	public int Round { get; set; }

	public double Offset { get; set; }

	public T Value { get; set; }

	/// <summary>
	/// By default this is one whole register from bit 0, with scale 1 and no offset, and Value
	/// stays default(T) until it is decoded.
	/// </summary>
	public ModbusProperty(int registerNo, int start = 0, int length = 1, ModbusDataType type = ModbusDataType.Register, double scale = 1.0, int round = 0, double offset = 0.0, T value = default(T))
	{
		RegisterNo = registerNo;
		Start = start;
		Length = length;
		Type = type;
		Scale = scale;
		Round = round;
		Offset = offset;
		Value = value;
	}

	public int GetRegisterNo()
	{
		return RegisterNo;
	}
}
