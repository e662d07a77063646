/*
 * Source-control commands as ushort codes, from NoCommand = 0 to Release = 4.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum SourceControlCommand : ushort
    {
        NoCommand = 0x0000,
        Require = 0x0001,
        Confirm = 0x0002,
        Decline = 0x0003,
        Release = 0x0004
    }
}
