/*
 * Terminal command codes as explicit ushort values, with NoCommand = 0 as the default.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum AsnTerminalCommand : ushort
    {
        NoCommand = 0x0000,
        RequestRfid = 0x0001,
        RequestDose = 0x0002
    }
}
