/*
 * Member-less SakuraUnitException subtype; catch blocks recognize it by type alone.
 */
namespace Sakura.Core.Unit.Common.Exceptions
{
    public class AsnIsUnderExternalControlException : SakuraUnitException
    {
    }
}
