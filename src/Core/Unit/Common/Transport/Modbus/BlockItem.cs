/*
 * Bookkeeping types for ModbusBlockTransport. A BlockItem is one registered register range with
 * its cached data and last read time, and a GroupBlockItem is a span of adjacent blocks read in a
 * single request.
 */
using System;
using System.Collections.Generic;
using Sakura.Core.Unit.UniversalFilling;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    public class BlockItem
    {
        public object Token { get; set; }

        public string BlockName { get; set; }
        
        public ushort Address { get; set; }

        public ushort NumberOfPoints { get; set; }
        
        public int PollingRate { get; set; }

        public ModbusReadFunction? ReadFunction { get; set; }

        /// <summary>
        /// Полученные данные с контроллера
        /// </summary>
        public ushort[] Buffer { get; set; }
        /// <summary>
        /// Starts at DateTime.MinValue, so a block's first ReadBlock always goes to the device.
        /// </summary>
        public DateTime LastSync { get; set; }
    }

    public class GroupBlockItem
    {
        public ushort Address { get; set; }
        
        public ushort NumberOfPoints { get; set; }
        
        public List<BlockItem> BlockItems { get; set; }

        public ModbusReadFunction? ReadFunction { get; set; }
    }
}
