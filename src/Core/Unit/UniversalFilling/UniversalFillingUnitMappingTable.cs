/*
 * Register layout for a universal filling unit: where the info block lives, and where the device
 * clock can be written, either as a timestamp or as date parts.
 */
using Newtonsoft.Json;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Unit.UniversalFilling;

#region Mapping Table
public class UniversalFillingUnitMappingTable : MappingTable
{
    public UniversalFillingInfoMappingTable Info { get; set; }
        
    public ModbusMappingTable SyncDateByDateParts { get; set; }
    public ModbusMappingTable SyncDateByTimestamp { get; set; }
}

public class UniversalFillingInfoMappingTable : ModbusMappingTable
{
    public ushort CycleCount { get; set; }
    
    public ushort CommunicationStatus { get; set; }

    public ushort EquipmentStatus { get; set; }
    
    public ushort CurrentTimestamp { get; set; }

    /// <summary>
    /// Each Info property is an index into the block read from Info.Offset; for example, CycleCount
    /// = 0 takes data[0]. CurrentTimestamp is built by RegisterToUInt32 from the registers starting
    /// at its index. An index past the end of data makes the array lookup throw.
    /// </summary>
    public UniversalFillingInfoModel Parse(ushort[] data)
    {
        return new UniversalFillingInfoModel
        {
            CycleCount = data[CycleCount],
            
            CommunicationStatus = data[CommunicationStatus],

            EquipmentStatus = data[EquipmentStatus],
            
            CurrentTimestamp = ModbusRegisterHelper.RegisterToUInt32(ref data, CurrentTimestamp),
        };
    }
}
#endregion
