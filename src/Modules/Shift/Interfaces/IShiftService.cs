/*
 * Contract to open and close a shift, each call taking no arguments and returning a shift model.
 */
using System.Threading.Tasks;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Shift.Interfaces
{
    public interface IShiftService
    {
        Task<ShiftModel> Open();
        Task<ShiftModel> Close();
    }
}
