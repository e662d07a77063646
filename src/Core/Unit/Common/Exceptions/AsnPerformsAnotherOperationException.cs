/*
 * Empty SakuraUnitException subtype whose only information is its own type.
 */
namespace Sakura.Core.Unit.Common.Exceptions
{
    public class AsnPerformsAnotherOperationException : SakuraUnitException
    {
    }
}
