/*
 * ASN service states; Work = 0 is the default value.
 */
namespace Sakura.Modules.Entity.Models
{
    public enum AsnState
    {
        Work,
        Repair,
        Verification
    }
}
