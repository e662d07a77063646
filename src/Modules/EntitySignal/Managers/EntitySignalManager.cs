/*
 * Collects incoming entity signals and writes them to the database in batches. Push adds each
 * signal to a shared bag and starts a one-shot timer if it is stopped. Three seconds later OnTime
 * empties the bag and sorts the signals by time. A raised signal opens a record for its entity and
 * tag, and a cleared signal sets the end time on the open record. The lock keeps Push from adding
 * to the bag while OnTime copies and clears it.
 */
using System.Collections.Concurrent;
using System.Timers;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.EntitySignal.Dto;
using Sakura.Modules.EntitySignal.Repositories;
using Timer = System.Timers.Timer;

namespace Sakura.Modules.EntitySignal.Managers;

using Core.Factories;

using Microsoft.Extensions.Logging;

public class EntitySignalManager
{
    /// <summary>
    /// With AutoReset off, each Start raises Elapsed once, so the timer runs again only when a
    /// later Push finds it stopped.
    /// </summary>
    private readonly Timer _timer = new()
    {
        Interval = 3000d,
        Enabled = false,
        AutoReset = false
    };

    private readonly ConcurrentBag<EntitySignalShortDto> _cache = new();
    private readonly object _syncObject = new();

    public void Push(EntitySignalShortDto signal)
    {
        lock (_syncObject)
        {
            _cache.Add(signal);

            if (!_timer.Enabled)
            {
                _timer.Start();
            }
        }
    }

    private void OnTime(object s, ElapsedEventArgs e)
    {
        EntitySignalShortDto[] signals;

        lock (_syncObject)
        {
            signals = _cache.ToArray();
            // Sorts oldest first; the difference is cut to whole milliseconds, so signals 0.4 ms
            // apart compare as equal.
            Array.Sort(signals, (a, b) => (int)(a.DateTime - b.DateTime).TotalMilliseconds);
            _cache.Clear();
        }

        // An empty batch returns before any database context is created.
        if (signals is { Length: 0 })
        {
            return;
        }

        try
        {
            using var dbContext = _repositoryContextFactory.CreateAppDbContext();
            var repository = new EntitySignalRepository(dbContext);
            var tags = signals.Select(u => u.Tag).Distinct();

            // Loads only open records (TimeOff null) whose tags appear in this batch, then matches
            // entity and tag in memory.
            var signalsInDatabase = repository.GetAsMinimalQueryable()
                .Where(u => u.TimeOff == null && tags.Contains(u.Tag))
                .ToList();

            foreach (EntitySignalShortDto signal in signals)
            {
                var signalInDatabase = signalsInDatabase.FirstOrDefault(u => u.EntityId == signal.EntityId && u.Tag == signal.Tag && u.TimeOff == null);

                if (signal.State)
                {
                    if (signalInDatabase == null)
                    {
                        // A new record joins the local list, so a later clear in the same batch
                        // finds and closes it; a repeat raise while open is ignored.
                        signalsInDatabase.Add(repository.CreateAsync(new Models.EntitySignalModel
                        {
                            EntityId = signal.EntityId,
                            Tag = signal.Tag,
                            TimeOn = signal.DateTime,
                            Message = signal.Message,
                            Type = signal.Type
                        }).GetAwaiter().GetResult());
                    }
                }
                else
                {
                    // A clear with no open record is skipped.
                    if (signalInDatabase == null)
                    {
                        continue;
                    }

                    signalInDatabase.TimeOff = signal.DateTime;

                    repository.UpdateAsync(signalInDatabase).GetAwaiter().GetResult();
                }
            }

            dbContext.Database.CloseConnection();
        }
        catch (Exception exception)
        {
            // The bag was already emptied, so a failed batch is logged and not retried.
            _logger.LogCritical(exception, nameof(OnTime));
        }
    }

    public EntitySignalManager(RepositoryContextFactory repositoryContextFactory, ILogger<EntitySignalManager> logger)
    {
        _repositoryContextFactory = repositoryContextFactory;
        _logger = logger;
        _timer.Elapsed += OnTime;
    }

    private readonly RepositoryContextFactory _repositoryContextFactory;
    private readonly ILogger<EntitySignalManager> _logger;
}
