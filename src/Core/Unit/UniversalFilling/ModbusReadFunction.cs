/*
 * Names carry Modbus function codes but the values are indices, so (ushort)Function0x03 is 0, not
 * 3.
 */
namespace Sakura.Core.Unit.UniversalFilling
{
    public enum ModbusReadFunction: ushort
    {
        Function0x03 = 0x0000,
        Function0x04 = 0x0001,
        Function0x01 = 0x0002,
        Function0x02 = 0x0003
    }
}
