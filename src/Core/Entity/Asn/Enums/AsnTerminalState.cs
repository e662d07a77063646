/*
 * Terminal states as explicit ushort values; the literal 0x00002 on ConfirmRfid still equals 2.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum AsnTerminalState : ushort
    {
        Info = 0x0000,
        WaitRfid = 0x0001,
        ConfirmRfid = 0x00002,
        WaitDose = 0x0003,
        ConfirmDose = 0x0004
    }
}
