/*
 * Stores three maintenance periods in days and a Done map of when each was last closed, all inside
 * the writable application settings, and logs every change as an event. Updates replace only the
 * periods and leave the Done map alone.
 */
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Maintenance.Interfaces;
using Sakura.Modules.Maintenance.Models;

namespace Sakura.Modules.Maintenance.Services;

/// <summary>
/// Keeps the maintenance settings in AppSettings.MaintenanceSettings. A maintenance is due once its
/// period has passed since it was last done or rejected (at once if it never was); Done and Reject
/// close the first one due.
/// </summary>
public class MaintenanceService : IMaintenanceService
{
    private readonly IWritableOptions<AppSettings> _options;
    private readonly IEventService _eventService;

    public MaintenanceService(IWritableOptions<AppSettings> options, IEventService eventService)
    {
        _options = options;
        _eventService = eventService;
    }

    public Task<object> GetAsync()
    {
        return Task.FromResult<object>(_options.Value.MaintenanceSettings);
    }

    public Task<object> UpdateAsync(MaintenanceSettingsModel data, string? pwd)
    {
        // prev is taken before Update and curr after it, and both go into the event.
        var prev = _options.Value.MaintenanceSettings;
        _options.Update(u =>
        {
            u.MaintenanceSettings.Period1 = data.Period1;
            u.MaintenanceSettings.Period2 = data.Period2;
            u.MaintenanceSettings.Period3 = data.Period3;
        });
        var curr = _options.Value.MaintenanceSettings;
        _eventService.Add(EventAction.UpdateMaintenanceSetting, new { prev, curr });
        return Task.FromResult<object>(curr);
    }

    public Task Done(string? pwd)
    {
        return Close(EventAction.MaintenanceDone);
    }

    public Task Reject(string? pwd)
    {
        return Close(EventAction.MaintenanceRejected);
    }

    private Task Close(EventAction action)
    {
        var settings = _options.Value.MaintenanceSettings;
        var periods = new[] { settings.Period1, settings.Period2, settings.Period3 };
        // Periods are tried from 1 to 3 and one of zero or less is skipped; e.g. Period1 = 30 done
        // 10 days ago is not due and Period2 = 7 never done is, so period 2 is closed.
        // FirstOrDefault gives 0 when none is due.
        var period = Enumerable.Range(1, 3).FirstOrDefault(n => periods[n - 1] > 0
            && (!settings.Done.TryGetValue(n, out var done) || done.AddDays(periods[n - 1]) <= DateTimeOffset.Now));
        if (period == 0)
        {
            // With nothing due, neither Done nor Reject records anything.
            throw new NotTimeFormMaintenanceException();
        }

        // Done and Reject write the same stamp, so a rejection also restarts that period's count.
        _options.Update(u => u.MaintenanceSettings.Done[period] = DateTimeOffset.Now);
        _eventService.Add(action, new { period });
        return Task.CompletedTask;
    }
}
