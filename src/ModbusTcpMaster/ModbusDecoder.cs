/*
 * Fills the ModbusProperty values held in an object's public properties from one block of register
 * bytes. Decode gathers those properties by reflection and treats the smallest register number
 * among them as the first register of the block. For each property it builds DecodeProperty for
 * that property's value type and runs it. DecodeProperty turns the register and bit position into
 * a bit offset and hands the conversion to BitUtls.Bytes2Value, always MSB-first when called from
 * Decode.
 */
using System;
using System.Reflection;
using HybirdFrameworkCore.Const;
using HybirdFrameworkCore.Utils;
using log4net;

namespace HybirdFrameworkDriver.ModbusTcpMaster;

public static partial class ModbusDecoder
{
	private static readonly ILog Log;

	/// <summary>
	/// Builds a new T with its default ModbusProperty setup, then fills it.
	/// </summary>
	public static T Decode<T>(byte[] bytes) where T : class, new()
	{
		return Decode(bytes, new T());
	}

	/// <summary>
	/// Decodes every ModbusProperty of t from bytes, a block that starts at the smallest register
	/// number among them.
	/// </summary>
	public static T Decode<T>(byte[] bytes, T t) where T : class
	{
		var properties = typeof(T).GetProperties()
			.Select(p => p.GetValue(t))
			.OfType<IModbusProperty>()
			.ToList();
		if (properties.Count == 0)
		{
			return t;
		}

		int offset = properties.Min(p => p.GetRegisterNo());
		MethodInfo decodeProperty = typeof(ModbusDecoder).GetMethod(nameof(DecodeProperty), BindingFlags.NonPublic | BindingFlags.Static)!;
		foreach (IModbusProperty property in properties)
		{
			// The first generic argument of the property's runtime type, the X of
			// ModbusProperty<X>, picks the DecodeProperty instance to run.
			decodeProperty.MakeGenericMethod(property.GetType().GetGenericArguments()[0])
				.Invoke(null, new object[] { offset, property, bytes, true });
		}

		return t;
	}

	private static void DecodeProperty<T>(int offset, ModbusProperty<T> modbusProperty, byte[] bytes, bool convertByMSB = true)
	{
		int registerNo = modbusProperty.RegisterNo;
		int start = modbusProperty.Start;
		int length = modbusProperty.Length;
		ModbusDataType type = modbusProperty.Type;
		double scale = modbusProperty.Scale;
		int round = modbusProperty.Round;
		double valueOffset = modbusProperty.Offset;
		// Bit offset from the start of the block, for example registerNo 102, block offset 100,
		// start 3 gives (102 - 100) * 16 + 3 = 35.
		start = (registerNo - offset) * 16 + start;
		// Length becomes bits: bytes count 8 each, Register lengths 16 each (length 2 gives 32),
		// any other type is already in bits.
		length = typeof(T) == typeof(byte) ? length * 8 : type == ModbusDataType.Register ? length * 16 : length;
		object value = BitUtls.Bytes2Value(bytes, typeof(T), start, length, scale, round, valueOffset, convertByMSB);
		modbusProperty.Value = (T)value;
	}

	static ModbusDecoder()
	{
		Log = LogManager.GetLogger(typeof(ModbusDecoder));
	}
}
