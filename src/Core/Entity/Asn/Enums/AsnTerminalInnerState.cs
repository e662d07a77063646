/*
 * Terminal inner states as explicit ushort values, so Init = 0 is default(AsnTerminalInnerState).
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum AsnTerminalInnerState : ushort
    {
        Init = 0x0000,
        Empty = 0x0001,
        Wait = 0x0002,
        RunAsn = 0x0003,
        WaitEndFilling = 0x0004,
        ErrorRunAsn = 0x0005
    }
}
