using System.Runtime.InteropServices;
using HybirdFrameworkCore.Const;

namespace HybirdFrameworkCore.Utils;

/// <summary>
/// Converts between values and Modbus register bytes (two bytes a register, high byte first).
/// </summary>
public static class BitUtls
{
    /// <summary>
    /// Reads a field of length bits at bit start, where bit r*16+b is bit b (0 the least
    /// significant) of register r. A field of whole registers takes the first register as the most
    /// significant word when convertByMSB is true. The raw value is read in the type's own width,
    /// then becomes raw * scale + offset rounded to round decimals, returned boxed as type.
    /// </summary>
    public static object Bytes2Value(byte[] bytes, Type type, int start, int length, double scale, int round,
        double offset, bool convertByMSB)
    {
        int register = start / 16;
        int bit = start % 16;
        ulong raw = 0;
        if (bit + length <= 16)
        {
            raw = (Register(bytes, register) >> bit) & ((1UL << length) - 1);
        }
        else
        {
            int count = length / 16;
            for (int i = 0; i < count; i++)
            {
                raw = raw << 16 | Register(bytes, register + (convertByMSB ? i : count - 1 - i));
            }
        }

        if (type == typeof(bool))
        {
            return raw != 0;
        }

        double number = Type.GetTypeCode(type) switch
        {
            TypeCode.Single => BitConverter.Int32BitsToSingle(unchecked((int)raw)),
            TypeCode.Double => BitConverter.Int64BitsToDouble(unchecked((long)raw)),
            TypeCode.SByte => unchecked((sbyte)raw),
            TypeCode.Int16 => unchecked((short)raw),
            TypeCode.Int32 => unchecked((int)raw),
            TypeCode.Int64 => unchecked((long)raw),
            _ => raw
        };
        return Convert.ChangeType(Math.Round(number * scale + offset, round), type);
    }

    /// <summary>
    /// The inverse of Bytes2Value: (value - offset) / scale in the value's own type, integers
    /// rounded, as its bytes most significant first; a bool gives one byte, 1 or 0.
    /// </summary>
    public static byte[] Value2Bytes(object value, double scale, double offset)
    {
        if (value is bool flag)
        {
            return new[] { (byte)(flag ? 1 : 0) };
        }

        double number = (Convert.ToDouble(value) - offset) / scale;
        long raw = value switch
        {
            float => BitConverter.SingleToInt32Bits((float)number),
            double => BitConverter.DoubleToInt64Bits(number),
            ulong => unchecked((long)Convert.ToUInt64(Math.Round(number))),
            _ => Convert.ToInt64(Math.Round(number))
        };
        byte[] result = new byte[Marshal.SizeOf(value)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (byte)(raw >> (8 * (result.Length - 1 - i)));
        }

        return result;
    }

    /// <summary>
    /// Puts most-significant-first bytes into the device's order: ByteSeq.LittleEndian swaps the two
    /// bytes of each register, WordSeq.LittleEndian reverses the order of the registers.
    /// </summary>
    public static byte[] ProcessEnding(byte[] bytes, EndingConst.ByteSeq byteSeq, EndingConst.WordSeq wordSeq)
    {
        byte[] result = (byte[])bytes.Clone();
        int registers = bytes.Length / 2;
        int high = byteSeq == EndingConst.ByteSeq.LittleEndian ? 1 : 0;
        for (int i = 0; i < registers; i++)
        {
            int from = wordSeq == EndingConst.WordSeq.LittleEndian ? registers - 1 - i : i;
            result[i * 2 + high] = bytes[from * 2];
            result[i * 2 + 1 - high] = bytes[from * 2 + 1];
        }

        return result;
    }

    private static ulong Register(byte[] bytes, int register)
    {
        return (ulong)(bytes[register * 2] << 8 | bytes[register * 2 + 1]);
    }
}
