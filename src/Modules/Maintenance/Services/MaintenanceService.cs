using Sakura.Modules.Maintenance.Interfaces;
using Sakura.Modules.Maintenance.Models;

namespace Sakura.Modules.Maintenance.Services;

public class MaintenanceService : IMaintenanceService
{
    public Task<object> GetAsync()
    {
        throw new NotImplementedException();
    }

    public Task<object> UpdateAsync(MaintenanceSettingsModel data, string? pwd)
    {
        throw new NotImplementedException();
    }

    public Task Done(string? pwd)
    {
        throw new NotImplementedException();
    }

    public Task Reject(string? pwd)
    {
        throw new NotImplementedException();
    }
}
