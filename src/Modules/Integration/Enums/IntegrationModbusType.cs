/*
 * Lists Modbus transport modes: TCP over the network, and RTU or ASCII framing over a serial COM
 * port.
 */
using System.ComponentModel;

namespace Sakura.Modules.Integration.Enums;

public enum IntegrationModbusType
{
    [Description("Tcp (через сеть)")]
    Tcp,
    [Description("Rtu (через COM порт)")]
    Rtu,
    [Description("Ascii (через COM порт)")]
    Ascii
}
