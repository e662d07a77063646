/*
 * Lists Modbus register kinds: input registers are read-only and holding registers are read/write,
 * as their Description labels state.
 */
using System.ComponentModel;

namespace Sakura.Modules.Integration.Enums;

public enum IntegrationModbusMemoryType
{
    [Description("Только для чтения")]
    InputRegister,
    [Description("Чтение / запись")]
    HoldingRegister
}
