/*
 * Defines ASN command codes as explicit ushort values. Members can be reordered freely, but
 * changing a number changes every ushort cast.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum AsnCommand : ushort
    {
        NoCmd = 0x0000,
        Stop = 0x0001,
        Start = 0x000A,
        StartUpper = 0x000B,
        StartUpperAdditive = 0x000C,
        StartLower = 0x000D,
        StartLowerAdditive = 0x000E,
        Pause = 0x0014,
        Resume = 0x0015,
        Confirm = 0x0016,
        ResetError = 0x001E,
        TransferToServiceMode = 0x0032,
        TransferFromServiceMode = 0x0033
    }
}
