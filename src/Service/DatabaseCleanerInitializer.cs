/*
 * Deletes rows older than the configured retention from four tables, once at startup and then
 * every 24 hours. InitializeAsync, run by the async-initialization library before the host serves
 * requests, starts the timer and runs the first pass; OnTimeEvent runs each later pass on a timer
 * thread. Each pass reads the settings anew, skips a table whose retention is 0 days, and records
 * an event with the deleted-row count for every table that lost rows.
 */
using System;
using System.Threading.Tasks;
using AspNetCore.AsyncInitialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sakura.Core.Common;
using Sakura.Core.Factories;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Timer = System.Timers.Timer;

namespace Sakura.Service;

public class DatabaseCleanerInitializer : IAsyncInitializer
{
    private readonly RepositoryContextFactory _repositoryContextFactory;
    private readonly EventManager _eventManager;
    private readonly IWritableOptions<AppSettings> _options;
    private readonly ILogger<DatabaseCleanerInitializer> _logger;
    private readonly Timer _timer;

    public DatabaseCleanerInitializer(RepositoryContextFactory repositoryContextFactory, EventManager eventManager, IWritableOptions<AppSettings> options, ILogger<DatabaseCleanerInitializer> logger, IHostApplicationLifetime lifetime)
    {
        _repositoryContextFactory = repositoryContextFactory;
        _eventManager = eventManager;
        _options = options;
        _logger = logger;

        // 24 * 60 * 60 * 1000 = 86,400,000 ms, one day; AutoReset makes it fire every day instead
        // of once.
        _timer = new Timer(24 * 60 * 60 * 1000)
        {
            AutoReset = true
        };
        _timer.Elapsed += OnTimeEvent;
        // The daily clean-up ends with the host (a restart starts a new one).
        lifetime.ApplicationStopping.Register(_timer.Stop);
    }

    public async Task InitializeAsync()
    {
        // The timer starts before the first pass, so the next pass comes a full day after startup
        // however long this one takes.
        _timer.Start();
        await Clear();
    }

    private void OnTimeEvent(object source, System.Timers.ElapsedEventArgs e)
    {
        // Blocks the timer thread until the pass ends; failures of the deletes are caught inside
        // Clear.
        Clear().GetAwaiter().GetResult();
    }

    private async Task Clear()
    {
        // Without database settings nothing is cleaned and no connection is opened.
        if (_options.Value.DatabaseSettings == null)
        {
            return;
        }

        if (_options.Value.DatabaseSettings.DaysToStoreEvents == 0 && _options.Value.DatabaseSettings.DaysToStoreTrends == 0
                && _options.Value.DatabaseSettings.DaysToStoreEntitySignals == 0 && _options.Value.DatabaseSettings.DaysToStoreAlarms == 0)
        {
            return;
        }

        try
        {
            using (var context = _repositoryContextFactory.CreateEmptyDbContext())
            {
                // One connection is opened for all four deletes and kept until CloseConnection or
                // the context's disposal.
                await context.Database.OpenConnectionAsync();

                if (_options.Value.DatabaseSettings.DaysToStoreTrends != 0)
                {
                    // The cutoff is local time: with DaysToStoreTrends = 30, trend rows whose Time
                    // is more than 30 days before now are deleted.
                    DateTime limitDateTrends = DateTime.Now.AddDays(-_options.Value.DatabaseSettings.DaysToStoreTrends);

                    var trendsCountRow = await context.Database.ExecuteSqlRawAsync("DELETE FROM system.\"Trend_Data\" WHERE \"Time\" < @Time",
                        new NpgsqlParameter("@Time", limitDateTrends));

                    if (trendsCountRow > 0)
                    {
                        _eventManager.Add(EventAction.CleanerTrends, new { DeletedRow = trendsCountRow });
                    }
                }

                if (_options.Value.DatabaseSettings.DaysToStoreEvents != 0)
                {
                    DateTime limitDateEvents = DateTime.Now.AddDays(-_options.Value.DatabaseSettings.DaysToStoreEvents);

                    var eventsCountRow = await context.Database.ExecuteSqlRawAsync("DELETE FROM system.\"Event\" WHERE \"Time\" < @Time",
                        new NpgsqlParameter("@Time", limitDateEvents));

                    if (eventsCountRow > 0)
                    {
                        _eventManager.Add(EventAction.CleanerEvents, new { DeletedRow = eventsCountRow });
                    }
                }

                if (_options.Value.DatabaseSettings.DaysToStoreEntitySignals != 0)
                {
                    DateTime limitDateEntitySignals = DateTime.Now.AddDays(-_options.Value.DatabaseSettings.DaysToStoreEntitySignals);

                    // Signal states are aged by TimeOff; a row whose TimeOff is NULL never matches
                    // the comparison and stays.
                    var entitySignalsCountRow = await context.Database.ExecuteSqlRawAsync("DELETE FROM system.\"EntitySignalState\" WHERE \"TimeOff\" < @Time",
                        new NpgsqlParameter("@Time", limitDateEntitySignals));

                    if (entitySignalsCountRow > 0)
                    {
                        _eventManager.Add(EventAction.CleanerEntitySignals, new { DeletedRow = entitySignalsCountRow });
                    }
                }

                if (_options.Value.DatabaseSettings.DaysToStoreAlarms != 0)
                {
                    DateTime limitDateAlarm = DateTime.Now.AddDays(-_options.Value.DatabaseSettings.DaysToStoreAlarms);

                    // An alarm is deleted only when both TimeOff and TimeAck are before the
                    // cutoff; a NULL in either keeps it.
                    var alarmCountRow = await context.Database.ExecuteSqlRawAsync("DELETE FROM system.\"Alarm\" WHERE \"TimeOff\" < @Time AND \"TimeAck\" < @Time",
                        new NpgsqlParameter("@Time", limitDateAlarm));

                    if (alarmCountRow > 0)
                    {
                        _eventManager.Add(EventAction.CleanerAlarms, new { DeletedRow = alarmCountRow });
                    }
                }

                context.Database.CloseConnection();
            }
        }
        catch (Exception e)
        {
            // A failure stops the remaining deletes, while deletes already run stay done since no
            // transaction is opened; the next pass comes with the timer.
            _logger.LogError(e, "Периодическая очистка таблиц");
            return;
        }
    }
}
