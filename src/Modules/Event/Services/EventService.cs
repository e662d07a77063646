/*
 * Records events for the current user in one of two ways: by handing them to the shared event
 * manager, or by writing them straight to the repository. Events written through AddAsync are also
 * kept in a list on this instance. They are sent to connected clients through the hub manager only
 * when the service is disposed. Broadcasting therefore happens once, at the end of the service's
 * scope, not on each call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Manager;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Glossary.User.Services;
using Newtonsoft.Json;

namespace Sakura.Modules.Event.Services
{
    // Сервис для работы с событиями
    public class EventService : IEventService, IDisposable
    {
        private readonly UserManagerService _userManagerService;
        private readonly EventManager _eventManagerService;
        private readonly IEventRepository _eventRepository;
        private readonly HubManager _hubManager;

        /// <summary>
        /// Holds only the events created by AddAsync. Events passed to the manager through Add are
        /// not kept here.
        /// </summary>
        private readonly List<EventModel> _events;

        public EventService(UserManagerService userManagerService, EventManager eventManagerService, IEventRepository eventRepository, HubManager hubManager)
        {
            _userManagerService = userManagerService;
            _eventManagerService = eventManagerService;
            _eventRepository = eventRepository;
            _hubManager = hubManager;

            _events = new List<EventModel>();
        }

        // Записываем событие в менеджер событий
        public void Add(EventAction action, object payload, long? entityId = null)
        {
            // The user id is null when no user is current.
            _eventManagerService.Add(action, payload, _userManagerService.Current?.Id, entityId);
        }

        public async Task AddAsync(EventAction action, long entityId, object payload)
        {
            // The payload is serialized with the settings exposed by the event manager.
            var item = new EventModel
            {
                UserId = _userManagerService.Current?.Id, EntityId = entityId, Action = action,
                Payload = JsonConvert.SerializeObject(payload, _eventManagerService.PayloadSettings), Time = DateTimeOffset.Now
            };
            await _eventRepository.CreateAsync(item);
            // The event is queued only after CreateAsync completes, so a write that throws never
            // reaches the emit list.
            _events.Add(item);
        }

        // Отправляет сохранённые события подключённым клиентам
        public void Dispose()
        {
            // Events are emitted in the order they were created. The list is not cleared
            // afterwards.
            foreach (var eventItem in _events)
            {
                _hubManager.Emit(eventItem);
            }
        }
    }
}
