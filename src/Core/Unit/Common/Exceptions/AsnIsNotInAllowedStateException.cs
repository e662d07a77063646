/*
 * Member-less SakuraUnitException subtype, told apart from others only by type.
 */
namespace Sakura.Core.Unit.Common.Exceptions
{
    public class AsnIsNotInAllowedStateException : SakuraUnitException
    {
    }
}
