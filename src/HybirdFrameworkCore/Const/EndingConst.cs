namespace HybirdFrameworkCore.Const;

/// <summary>
/// Byte and word orders of multi-register values on a Modbus device.
/// </summary>
public static class EndingConst
{
    /// <summary>
    /// Order of the two bytes inside one register.
    /// </summary>
    public enum ByteSeq
    {
        BigEndian,
        LittleEndian
    }

    /// <summary>
    /// Order of the registers of a value that spans several registers.
    /// </summary>
    public enum WordSeq
    {
        BigEndian,
        LittleEndian
    }
}
