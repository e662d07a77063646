/*
 * Register indexes inside the control block, added to the block Offset for each write. CycleCount
 * is marked with the register attribute set to false.
 */
using Sakura.Core.Entity.Common;

namespace Sakura.Core.Entity.Additive.MappingTable
{
    public class AdditiveControlMappingTable : ModbusMappingTable
    {
        [ModbusRegisterProperty(false)]
        public ushort CycleCount { get; set; }

        public ushort SourceCommand { get; set; }

        public ushort Mode { get; set; }

        public ushort Command { get; set; } 
        
        public ushort Dose { get; set; }

        public ushort Speed { get; set; }

        public ushort Concentration { get; set; }
    } // End of Class
} // End of Namespace
