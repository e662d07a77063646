/*
 * Alarm data access built on the shared EF repository base. GetAsync returns the first alarm with
 * the given id, or null if none exists.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Alarm.Interfaces;
using Sakura.Modules.Alarm.Models;

namespace Sakura.Modules.Alarm.Repositories;

public class AlarmRepository : EFAsyncRepository<AlarmModel, ApplicationContext>, IAlarmRepository
{
    public AlarmRepository(ApplicationContext context) : base(context)
    {
    }

    public async Task<AlarmModel?> GetAsync(long id)
    {
        return await GetAsQueryable().FirstOrDefaultAsync(u=>u.Id == id);
    }
}   
