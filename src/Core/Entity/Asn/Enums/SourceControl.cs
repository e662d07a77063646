/*
 * Control source codes 0 to 3, matching ControlSource's values member for member.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum SourceControl : ushort
    {
        NoSource = 0x0000,
        Sakura = 0x0001,
        Panel = 0x0002,
        External = 0x0003
    }
}
