/*
 * Records audit events. Each Add serializes the payload, queues the event in memory and hands it
 * to the hub manager at once, while the database write is deferred. The first Add after a quiet
 * spell starts a one-shot ten-second timer. When it fires, OnTime drains the queue under the
 * shared lock and saves the batch with a fresh context, and later Adds start the timer again.
 */
using System.Collections.Concurrent;
using System.Timers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Sakura.Core;
using Sakura.Core.Common.Manager;
using Sakura.Core.Common.Models;
using Sakura.Core.Factories;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Models;
namespace Sakura.Modules.Event.Managers;

public class EventManager
{
    private readonly RepositoryContextFactory repositoryContextFactory;
    private readonly HubManager _hubManager;
    private readonly ILogger<EventManager> _logger;
    private System.Timers.Timer timer;
    private ConcurrentBag<EventModel> cache;
    private object syncObject;
    private JsonSerializerSettings jsonSerializerSettings;

    /// <summary>
    /// How payloads are written (camelCase keys, enums by name): the form EventActionLocale reads.
    /// </summary>
    public JsonSerializerSettings PayloadSettings => jsonSerializerSettings;


    public EventManager(RepositoryContextFactory repositoryContextFactory, HubManager hubManager, ILogger<EventManager> logger)
    {
        this.repositoryContextFactory = repositoryContextFactory;
        _hubManager = hubManager;
        _logger = logger;

        timer = new System.Timers.Timer();
        timer.Interval = 10000; // in milliseconds  
        timer.Enabled = false;
        // With AutoReset off, each start fires only once, so a batch is flushed ten seconds after
        // its first event rather than on a fixed beat.
        timer.AutoReset = false;
        timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTime);
        cache = new ConcurrentBag<EventModel>();
        syncObject = new();

        this.jsonSerializerSettings = new JsonSerializerSettings()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };
    }
    /// <summary>
    /// The payload is serialized now, so later changes to the object are not recorded. An
    /// integration's events name it in their payload; integrationId is not stored apart.
    /// </summary>
    public void Add(EventAction action, object payload, int? userId = null, long? entityId = null, int? integrationId = null)
    {
        var modelEvent = new EventModel()
        {
            UserId = userId,
            EntityId = entityId,
            Action = action,
            Payload = JsonConvert.SerializeObject(payload, jsonSerializerSettings),
            Time = DateTimeOffset.Now
        };
        // The lock makes the add and the timer check one step against OnTime's copy-and-clear, so
        // an event cannot land between ToArray and Clear and be dropped.
        lock (syncObject)
        {
            cache.Add(modelEvent);
            if (!timer.Enabled)
            {
                timer.Start();
            }
        }
        // The event is emitted before its batch is saved, so listeners see it before it reaches
        // the database.
        _hubManager.Emit(modelEvent);
    }
    private void OnTime(Object s, ElapsedEventArgs e)
    {
        if (cache == null || cache.IsEmpty)
        {
            return;
        }
        EventModel[] events;
        lock (syncObject)
        {
            events = cache.ToArray();
            // ConcurrentBag promises no order, so the copy is reversed before it is written.
            Array.Reverse(events);
            cache.Clear();
        }
        try
        {
            // A new context is made per flush, since the timer callback runs on a thread-pool
            // thread outside any request scope.
            using (ApplicationContext applicationContext = repositoryContextFactory.CreateAppDbContext())
            {
                applicationContext.Events.AddRange(events);
                applicationContext.SaveChanges();
                applicationContext.Database.CloseConnection();
                applicationContext.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged here, and the exception does not escape the timer callback.
            _logger.LogCritical(exception: ex, message: "OnUpdateEventsByTimer");
        }
    }
}
