/*
 * Source-control states as ushort codes; Work = 0 is the default value.
 */
namespace Sakura.Core.Entity.Asn.Enums
{
    public enum SourceControlState : ushort
    {
        Work = 0x0000,
        Request = 0x0001,
        Confirm = 0x0002
    }
}
