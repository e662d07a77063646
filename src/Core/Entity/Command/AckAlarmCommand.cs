/*
 * Acknowledges an alarm over Modbus as a command that runs once per data cycle. The first Execute
 * writes 1 to the control command register, and later calls watch the io bits until each alarm bit
 * matches its input. It then writes 0 and finishes with success.
 */
using Sakura.Core.Unit.Common.Transport.Modbus;

namespace Sakura.Core.Entity.Command;

public class AckAlarmCommand : EntityCommand
{
    public override string CommandName { get; protected set; } = nameof(AckAlarmCommand);
    
    private readonly IModbusTransport _transport;
    private Dictionary<string, ushort> _controlMappingTable { get; set; }
    
    public AckAlarmCommand(IModbusTransport modbusTransport, Entity.Simple.SimpleEntityMeta meta)
    {
        _transport = modbusTransport;
        // The meta must hold a "control" table with "offset" and "command" keys, and the register
        // written is their sum.
        _controlMappingTable = meta.MappingTable["control"];
    }
    
    public override bool Execute(Dictionary<string, Dictionary<string, object>> data)
    {
        if (Completed != null)
            return true;
        Counter++;
        
        if (Counter == 1)
        {
            _transport.WriteRegister(
                (ushort)(_controlMappingTable["offset"] + _controlMappingTable["command"]),
                1);

            return false;
        }
        
        ushort diskretInput = (ushort)data["info"]["io"];
                            
        var diskretInput1 = (diskretInput & 0b0000000001) != 0;
        var diskretInput2 = (diskretInput & 0b0000000010) != 0;
        
        var alarm1 = (diskretInput & 0b0000010000) != 0;
        var alarm2 = (diskretInput & 0b0000100000) != 0;

        // Bits 0 and 1 are compared with bits 4 and 5. For io 17 (0b010001), both pairs match, so
        // the command completes.
        if (diskretInput1 == alarm1 && diskretInput2 == alarm2)
        {
                
            _transport.WriteRegister(
                (ushort)(_controlMappingTable["offset"] + _controlMappingTable["command"]),
                0);
            
            Result = true;
            Completed = DateTimeOffset.Now;
            return true;
        }
        
        return false;
    }
}
