/*
 * Contract for maintenance settings: reading them, updating them, and marking maintenance done or
 * rejected, with the last three calls taking an optional password.
 */
using System.Threading.Tasks;
using Sakura.Modules.Maintenance.Models;

namespace Sakura.Modules.Maintenance.Interfaces;

public interface IMaintenanceService
{
    Task<object> GetAsync();
    Task<object> UpdateAsync(MaintenanceSettingsModel data, string? pwd);
    Task Done(string? pwd);
    Task Reject(string? pwd);
}
