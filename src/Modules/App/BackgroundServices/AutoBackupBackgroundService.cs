/*
 * Hosted loop that, each configured backup period, creates a backup through IBackupService and
 * records a CreateAutoBackup event with the dump's id and path. The period is reread from the
 * settings monitor on every pass, so a change applies after the current wait. Failures are logged
 * and the loop goes on; only the stopping token ends it.
 */
using Microsoft.Extensions.Options;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;

namespace Sakura.Modules.App.BackgroundServices;

/// <summary>
/// Makes a backup of the whole database every BackupSettings.Period (none while it is zero) and
/// logs it.
/// </summary>
public class AutoBackupBackgroundService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<AppSettings> _options;
    private readonly EventManager _eventManager;
    private readonly ILogger<AutoBackupBackgroundService> _logger;

    public AutoBackupBackgroundService(IServiceScopeFactory scopeFactory, IOptionsMonitor<AppSettings> options,
        EventManager eventManager, ILogger<AutoBackupBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _eventManager = eventManager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var period = _options.CurrentValue.BackupSettings.Period;
            // A zero or negative period waits one minute and then skips, so the setting is polled
            // until it turns positive; e.g. Period 00:00:00 means a check each minute and no
            // backup.
            await Task.Delay(period > TimeSpan.Zero ? period : TimeSpan.FromMinutes(1), stoppingToken);
            if (period <= TimeSpan.Zero)
            {
                continue;
            }

            try
            {
                // A new scope per run gives the backup service its own lifetime, disposed when the
                // run ends.
                using var scope = _scopeFactory.CreateScope();
                var dump = await scope.ServiceProvider.GetRequiredService<IBackupService>().CreateBackup([]);
                _eventManager.Add(EventAction.CreateAutoBackup, new { dump.Id, dump.Path });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Автоматическое резервное копирование не выполнено");
            }
        }
    }
}
