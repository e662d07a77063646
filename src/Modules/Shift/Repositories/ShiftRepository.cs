using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Shift.Repositories;

public class ShiftRepository : IShiftRepository
{
    private ApplicationContext context;

    public ShiftRepository(ApplicationContext context)
    {
        this.context = context;
    }

    public async Task<ShiftModel> OpenAsync(ShiftModel shift)
    {
        context.Set<ShiftModel>().Add(shift);
        await context.SaveChangesAsync();
        return shift;
    }

    public async Task<ShiftModel> CloseAsync(ShiftModel shift)
    {
        // Stamped with the server's local offset.
        shift.EndTime = DateTimeOffset.Now;
        // Writes every column of the passed shift, not only EndTime; its User, cached since the
        // opening, is left as it is now.
        context.Entry(shift).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return shift;
    }

    public async Task<List<ShiftModel>> GetOpenShift()
    {
        // A shift is open while EndTime is null; results carry their User.
        return await GetAsQueryable().Where(u => u.EndTime == null).ToListAsync();
    }

    public IQueryable<ShiftModel> GetAsQueryable()
    {
        return context.Set<ShiftModel>().Include(u => u.User);
    }
}
