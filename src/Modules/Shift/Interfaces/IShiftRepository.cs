/*
 * Repository contract for shifts: a queryable of shift models, opening and closing a given shift
 * asynchronously, and fetching the open shifts as a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Shift.Interfaces
{
    public interface IShiftRepository
    {
        IQueryable<ShiftModel> GetAsQueryable();
        Task<ShiftModel> OpenAsync(ShiftModel shift);
        Task<ShiftModel> CloseAsync(ShiftModel shift);
        Task<List<ShiftModel>> GetOpenShift();
    }
}
