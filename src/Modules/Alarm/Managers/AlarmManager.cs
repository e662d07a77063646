/*
 * Collects alarm readings from any thread and checks them in batches against the alarm table. Push
 * adds a reading to a bag and starts a one-shot three-second timer. OnTime then drains the bag,
 * orders it by time and, for each reading, opens a new alarm, reopens a cleared one or clears
 * active ones, raising an event for each change through EventManager. Priority and instruction ids
 * come from two cached dictionaries, which are reloaded on the next batch after SyncGlossary marks
 * them stale.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sakura.Core;
using Sakura.Core.Factories;
using Sakura.Modules.Alarm.Dto;
using Sakura.Modules.Alarm.Models;
using Sakura.Modules.Alarm.Repositories;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.AlarmPriority.Repositories;
using Sakura.Modules.Glossary.Instruction.Repositories;
using Timer = System.Timers.Timer;

namespace Sakura.Modules.Alarm.Managers;

public class AlarmManager
{
    private readonly RepositoryContextFactory _repositoryContextFactory;
    private readonly EventManager _eventManager;
    private readonly ILogger<AlarmManager> _logger;
    /// <summary>
    /// With AutoReset off, the timer fires once per start and turns Enabled off when it fires, so
    /// Push can use Enabled to see whether a batch is already waiting.
    /// </summary>
    private readonly Timer _timer;
    private readonly ConcurrentBag<AlarmEmitDto> _cache;
    /// <summary>
    /// Guards the bag together with the timer check, so no reading can be added between the drain
    /// and the clear in OnTime.
    /// </summary>
    private readonly object _syncObject;
    /// <summary>
    /// Held for a whole batch run and by SyncGlossary, so the stale flag and the lookups change
    /// only between batches and two runs never overlap.
    /// </summary>
    private readonly object _syncMainObject;
    private bool _isNeedSyncGlossary;
    /// <summary>
    /// Maps a priority number to the id of its current glossary row.
    /// </summary>
    private Dictionary<int, int> _alarmPriorities;
    private Dictionary<string, int> _instructions;
    
    public AlarmManager(RepositoryContextFactory repositoryContextFactory, EventManager eventManager, ILogger<AlarmManager> logger)
    {
        _repositoryContextFactory = repositoryContextFactory;
        _eventManager = eventManager;
        _logger = logger;
        _timer = new Timer();
        _timer.Interval = 3000;
        _timer.Enabled = false;
        _timer.AutoReset = false;
        _timer.Elapsed += OnTime;
        _cache = new ConcurrentBag<AlarmEmitDto>();
        _syncObject = new object();
        _syncMainObject = new object();
        // Starts true, so the first batch loads the lookups before it creates any alarm.
        _isNeedSyncGlossary = true;
        _alarmPriorities = new Dictionary<int, int>();
        _instructions = new Dictionary<string, int>();
    }

    /// <summary>
    /// A reading pushed while the timer is idle opens a new three-second window, and later readings
    /// join that batch. A reading pushed during an OnTime run restarts the timer, and the run it
    /// starts then waits on the main lock.
    /// </summary>
    public void Push(AlarmEmitDto data)
    {
        lock (_syncObject)
        {
            _cache.Add(data);

            if (!_timer.Enabled)
            {
                _timer.Start();
            }
        }
    }
    
    /// <summary>
    /// Only sets the flag. This call waits while a batch is running.
    /// </summary>
    public void SyncGlossary()
    {
        lock (_syncMainObject)
        {
            _isNeedSyncGlossary = true;
        }
    }

    private void OnTime(object? s, System.Timers.ElapsedEventArgs e)
    {
        lock (_syncMainObject)
        {
            AlarmEmitDto[] cache;
            
            lock (_syncObject)
            {
                cache = _cache.ToArray();
                // Orders readings oldest first, so alarms open and close in the order the readings
                // came. The difference is truncated to whole milliseconds, so readings less than 1
                // ms apart compare as equal.
                Array.Sort(cache, (a, b) => (int)(a.DateTime - b.DateTime).TotalMilliseconds);
                _cache.Clear();
            }

            try
            {
                using (var context = _repositoryContextFactory.CreateAppDbContext())
                {
                    var repository = new AlarmRepository(context);

                    // If loading throws, the flag stays true and the next batch tries again.
                    if (_isNeedSyncGlossary)
                    {
                        SyncGlossary(context);
                        _isNeedSyncGlossary = false;
                    }
                    
                    var uniqueTags = cache.Select(u => u.Tag).Distinct();
                    // Loads the batch's alarms that are still active or not yet acknowledged.
                    // Alarms both cleared and acknowledged are left out, so a new breach of the
                    // same limit creates a new alarm.
                    var cachedAlarms = repository
                        .GetAsMinimalQueryable()
                        .Where(u => (u.TimeOff == null || u.TimeAck == null) && uniqueTags.Contains(u.Tag))
                        .ToList();
                    

                    foreach (AlarmEmitDto item in cache)
                    {
                        // Matches the text CreateAlarm stores: operator ">" with limit 50 gives ">
                        // 50".
                        string itemValueLimit = $"{item.Operator} {item.LimitValue}";
                        // Filtered again for each reading from cachedAlarms, so alarms created
                        // earlier in this batch are seen by later readings of the tag.
                        List<AlarmModel> alarms = cachedAlarms.Where(u=>u.Tag == item.Tag).ToList();
                        
                        if (IsTrueCondition(item.CurrentValue, item.LimitValue, item.Operator))
                        {
                            if (alarms.All(u => u.ValueLimit != itemValueLimit))
                            {
                                AlarmModel newAlarm = CreateAlarm(item);

                                repository.CreateAsync(newAlarm).GetAwaiter().GetResult();
                                // Example: readings of 60 and then 40 against "> 50" in one batch
                                // first create this alarm, then set its TimeOff to the second
                                // reading's time.
                                cachedAlarms.Add(newAlarm);
                                
                                _eventManager.Add(EventAction.AlarmOn, newAlarm, entityId: newAlarm.EntityId);
                            }
                            else
                            {
                                // The condition holds again for a cleared but unacknowledged
                                // alarm of this limit, so it is reopened by removing TimeOff.
                                var returnAlarms = alarms.Where(u => u.ValueLimit == itemValueLimit && u.TimeOff.HasValue);

                                foreach (var returnAlarm in returnAlarms)
                                {
                                    returnAlarm.TimeOff = null;
                                    repository.UpdateAsync(returnAlarm).GetAwaiter().GetResult();
                                    
                                    _eventManager.Add(EventAction.AlarmReturn, returnAlarm, entityId: returnAlarm.EntityId);
                                }
                            }
                        }
                        else
                        {
                            // Each still-active alarm of the tag is checked against its own stored
                            // limit, since another limit of the tag may still hold. The alarm of this
                            // limit is checked against the limit value as sent, not as stored text.
                            var activeAlarms = alarms.Where(u => !u.TimeOff.HasValue);
                            
                            foreach (var alarm in activeAlarms)
                            {
                                // Element 0 is the operator and element 1 the limit text.
                                var valuesLimit = alarm.ValueLimit!.Split(' ');

                                var limitValue = alarm.ValueLimit == itemValueLimit ? item.LimitValue : valuesLimit[1];

                                if(!IsTrueCondition(item.CurrentValue, limitValue, valuesLimit[0]))
                                {
                                    alarm.TimeOff = item.DateTime;
                                    repository.UpdateAsync(alarm).GetAwaiter().GetResult();
                                    
                                    _eventManager.Add(EventAction.AlarmOff, alarm, entityId: alarm.EntityId);
                                }
                            }
                        }
                    }

                    context.Database.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, nameof(OnTime));
            }
        }
    }

    /// <summary>
    /// Reads ids from the cached lookups, so a priority number or instruction code that is unknown
    /// gives a null id. A missing description gets a fixed placeholder text.
    /// </summary>
    private AlarmModel CreateAlarm(AlarmEmitDto data)
    {
        int? alarmPriorityId = null;
        int? instructionId = null;
        
        if(_alarmPriorities.TryGetValue(data.Priority, out int priorityId))
            alarmPriorityId = priorityId;

        if (!string.IsNullOrEmpty(data.Instruction) && _instructions.TryGetValue(data.Instruction, out int instId))
        {
            instructionId = instId;
        }
        
        return new AlarmModel
        {
            PriorityId = alarmPriorityId,
            InstructionId = instructionId,
            TimeOn = data.DateTime,
            EntityId = data.EntityId,
            Description = data.Description ?? "ОПИСАНИЕ НЕ ЗАДАНО",
            Value = data.CurrentValue?.ToString(),
            ValueLimit = $"{data.Operator} {data.LimitValue}",
            Tag = data.Tag
        };
    }

    /// <summary>
    /// Supports only "=", "!=", "&gt;" and "&lt;"; any other operator yields false. Every operator
    /// compares a number as a float, so boxed 5 (ushort) equals the limit 5f. "=" and "!=" compare a
    /// state (bool) or a missing value with object.Equals.
    /// </summary>
    private bool IsTrueCondition(object? value, object limitValue, string conditionOperator)
    {
        if (value is not (null or bool) && conditionOperator is "=" or "!=")
        {
            value = Convert.ToSingle(value);
            limitValue = Convert.ToSingle(limitValue);
        }

        if (conditionOperator == "=")
        {
            return Equals(value, limitValue);
        }

        if (conditionOperator == "!=")
        {
            return !Equals(value, limitValue);
        }
        
        if (conditionOperator == ">")
        {
            var floatValue = Convert.ToSingle(value);
            var floatLimitValue = Convert.ToSingle(limitValue);
            
            return floatValue > floatLimitValue;
        }
        
        if (conditionOperator == "<")
        {
            var floatValue = Convert.ToSingle(value);
            var floatLimitValue = Convert.ToSingle(limitValue);

            return floatValue < floatLimitValue;
        }

        return false;
    }

    /// <summary>
    /// Runs under the main lock on the batch's context and loads only rows marked IsActual.
    /// ToDictionary throws on a duplicate priority number or code, and because the maps were
    /// cleared first, they then stay empty until a reload succeeds.
    /// </summary>
    private void SyncGlossary(ApplicationContext context)
    {
        var priorityRepository = new AlarmPriorityRepository(context);
        var instructionRepository = new InstructionRepository(context);

        _alarmPriorities.Clear();
        _instructions.Clear();
        
        _alarmPriorities = priorityRepository
            .GetAsMinimalQueryable()
            .Where(u => u.IsActual)
            .Select(u => new { u.Id, u.Priority })
            .ToDictionary(u => u.Priority, v => v.Id);
        
        _instructions = instructionRepository
            .GetAsMinimalQueryable()
            .Where(u=>u.IsActual)
            .Select(u=> new { u.Id, u.Code })
            .ToDictionary(u => u.Code, v => v.Id);
    }
}
