/*
 * Modbus slave settings, read by the Modbus manager from the integration's JSON config. TCP uses
 * the address and port, and serial modes use the port name, baud rate and parity.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Sakura.Modules.Integration.Enums;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationModbusModel
    {
        /// <summary>
        /// The unit id given to the slave when it is created.
        /// </summary>
        public byte ModbusId { get; set; }
        public IntegrationModbusType Type { get; set; }

        // Tcp
        public string IpAddress { get; set; }
        public ushort Port { get; set; }

        // Rtu, Ascii
        public string ComPort { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }

        public List<IntegrationModbusMapItem> Map { get; set; }
    }

    public class IntegrationModbusMapItem
    {
        public int EntityId { get; set; }
        /// <summary>
        /// Zero-based start; the manager writes an entity's values from index Offset + 1 on.
        /// </summary>
        public ushort Offset { get; set; }
        public IntegrationModbusMemoryType MemoryType { get; set; }
    }
}
