/*
 * Operator shifts take the shift service contract unchanged, adding no members of their own.
 */
namespace Sakura.Modules.Shift.Interfaces
{
    public interface IOperatorShiftService : IShiftService
    {
    }
}
