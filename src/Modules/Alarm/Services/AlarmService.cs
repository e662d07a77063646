/*
 * Acknowledges one alarm on a user's request. AckAlarm throws ObjectNotFoundException for an
 * unknown id and InvalidOperationException if the alarm is already acknowledged. It stamps the
 * current time, the current user's id (null when no user is current) and the comment, then saves
 * and records an AlarmAck event. Acknowledging does not clear the alarm.
 */
using Sakura.Core.Exceptions;
using Sakura.Modules.Alarm.Interfaces;
using Sakura.Modules.Alarm.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Modules.Alarm.Services;

public class AlarmService : IAlarmService
{
    private readonly IAlarmRepository _alarmRepository;
    private readonly UserManagerService _userManagerService;
    private readonly IEventService _eventService;

    public AlarmService(IAlarmRepository alarmRepository, UserManagerService userManagerService, IEventService eventService)
    {
        _alarmRepository = alarmRepository;
        _userManagerService = userManagerService;
        _eventService = eventService;
    }

    public async Task AckAlarm(long id, string comment)
    {
        AlarmModel? alarm = await _alarmRepository.GetAsync(id);

        if (alarm == null)
            throw new ObjectNotFoundException();

        if (alarm.TimeAck.HasValue)
            throw new InvalidOperationException();

        alarm.TimeAck = DateTimeOffset.Now;
        alarm.AckUserId = _userManagerService.Current?.Id;
        alarm.AckComment = comment;

        await _alarmRepository.UpdateAsync(alarm);
        await _eventService.AddAsync(EventAction.AlarmAck, alarm.EntityId, alarm);
    }
}
