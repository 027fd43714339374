/*
 * Wraps one Modbus TCP master connection and passes register reads and writes straight through to
 * it. The session's Key and IpAddr are copied from the master once, at construction.
 */
using System;
using System.Collections.Concurrent;
using log4net;

namespace HybirdFrameworkDriver.Session;

public class ModbusSession
{
    public ModbusSession(ModbusTcpMaster.ModbusTcpMaster modbusTcpMaster)
    {
        ModbusTcpMaster = modbusTcpMaster;
        IpAddr = modbusTcpMaster.Ip;
        Key = modbusTcpMaster.connectId;
    }


    private string IpAddr { get; }
    public string Key { get; set; }
    public ConcurrentDictionary<string, Object> BusinessMap { get; set; }
    public ModbusTcpMaster.ModbusTcpMaster ModbusTcpMaster;


    public bool Write<T>(ModbusTcpMaster.ModbusProperty<T> property)
    {
        return ModbusTcpMaster.WriteValue(property);
    }

    /// <summary>
    /// Returns the master's bytes for length holding registers starting at registerNo, without
    /// changing them.
    /// </summary>
    public byte[] Read(int registerNo, int length)
    {
        return ModbusTcpMaster.BatchReadHolderRegister(registerNo, length);
    }

    private static readonly ILog
        Log = LogManager.GetLogger(typeof(ModbusSession));
}
