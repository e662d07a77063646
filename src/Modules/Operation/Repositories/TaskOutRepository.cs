/*
 * Reads out-tasks through Entity Framework, together with their operation and that operation's ASN
 * and fuel type, the shift and its user, and the task's own ASN, fuel type, car and driver.
 * GetAsync and GetForShift build on that full query, while GetLastOperation uses a lighter one.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Repositories;

public class TaskOutRepository : EFAsyncRepository<TaskOutModel, ApplicationContext>, ITaskOutRepository
{
    public TaskOutRepository(ApplicationContext context) : base(context)
    {
    }

    public IQueryable<TaskOutModel> GetAsQueryable()
    {
        return context.Set<TaskOutModel>()
            .Include(u => u.Operation)
            .ThenInclude(u => u.Asn)
            .ThenInclude(u => u.FuelType)
            .Include(u => u.Session)
            .ThenInclude(u => u.User)
            .Include(u => u.Asn)
            .Include(u => u.FuelType)
            .Include(u => u.Car)
            .Include(u => u.Driver);
    }

    public async Task<TaskOutModel> GetAsync(long id)
    {
        return await GetAsQueryable()
            .FirstOrDefaultAsync(u => u.Id == id);
    }

    public async Task<List<TaskOutModel>> GetForShift(int shiftId)
    {
        return await GetAsQueryable()
            .Where(u => u.SessionId == shiftId)
            .ToListAsync();
    }

    /// <summary>
    /// Loads only car and driver, orders by Id ascending and takes the last match. With tasks 3, 7
    /// and 9 on the ASN, it returns task 9. It returns null when none match, and tasks without an
    /// operation never match.
    /// </summary>
    public async Task<TaskOutModel> GetLastOperation(int asnId)
    {
        return await context.Set<TaskOutModel>()
            .Include(u => u.Car)
            .Include(u => u.Driver)
            .OrderBy(u => u.Id)
            .LastOrDefaultAsync(u => u.Operation.AsnId == asnId);
    }
}
