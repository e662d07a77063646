/*
 * Carries one record of a Modbus exchange for HubManager.Emit: the device tag and id, start
 * address, point count, values, timing and direction.
 */
using System;

namespace Sakura.Core.Unit.Common.Transport.Modbus;

public class ModbusDiagnosticDto
{
    public string Tag { get; set; }
    public byte ModbusId { get; set; }
    public ushort Address { get; set; }
    public ushort NumberOfPoints { get; set; }
    public ushort[] Response { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string Direction { get; set; }
}
