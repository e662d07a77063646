/*
 * Marks AlarmManager's priority and instruction lookups as stale when an event adds, updates or
 * deletes an instruction or an alarm priority. Other events are ignored. The reload itself happens
 * on the manager's next batch, so Handle does no database work and returns at once.
 */
using Sakura.Core.Common;
using Sakura.Modules.Alarm.Managers;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Models;

namespace Sakura.Modules.Alarm.Handlers;

public class UpdateAlarmGlossaryHandler : IHubHandler<EventModel>
{
    private readonly AlarmManager _alarmManager;

    public UpdateAlarmGlossaryHandler(AlarmManager alarmManager)
    {
        _alarmManager = alarmManager;
    }

    public Task Handle(EventModel payload)
    {
        if (TriggerAction.Contains(payload.Action))
        {
            _alarmManager.SyncGlossary();
        }

        return Task.CompletedTask;
    }

    private static readonly EventAction[] TriggerAction =
    {
        EventAction.AddInstruction,
        EventAction.UpdateInstruction,
        EventAction.DeleteInstruction,
        EventAction.AddAlarmPriority,
        EventAction.UpdateAlarmPriority,
        EventAction.DeleteAlarmPriority
    };
}
