/*
 * Manages alarm priority records: each write method validates the input, changes the entity
 * through the repository, and only then records an event through IEventService. Because the event
 * is written after the repository call, it carries the stored item with its assigned Id. Delete is
 * soft: it stamps Deleted and saves, and the module's query filter then hides the row.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Models;

namespace Sakura.Modules.Glossary.AlarmPriority.Services;

public class AlarmPriorityService : IAlarmPriorityService
{
  private readonly IAlarmPriorityRepository _alarmPriorityRepository;
  private readonly IEventService _eventService;

  public AlarmPriorityService(IAlarmPriorityRepository alarmPriorityRepository, IEventService eventService)
  {
    _alarmPriorityRepository = alarmPriorityRepository;
    _eventService = eventService;
  }

  public async Task<AlarmPriorityModel> CreateAsync(AlarmPriorityModel data)
  {
    // Name and Color are required; a null or empty value throws before anything is saved.
    if (data is null)
      throw new ArgumentNullException(nameof(data));
    if (string.IsNullOrEmpty(data.Name))
      throw new ArgumentException(nameof(data.Name));
    if (string.IsNullOrEmpty(data.Color))
      throw new ArgumentException(nameof(data.Color));

    // A new entity is built instead of saving the caller's object, so only the listed fields are
    // taken from input; Id, Updated and Deleted from the request are ignored, and Created is set
    // here.
    var item = new AlarmPriorityModel
    {
      ExternalId = data.ExternalId,
      IntegrationId = data.IntegrationId,

      ParentId = data.ParentId,
      Priority = data.Priority,
      Name = data.Name,
      Color = data.Color,
      Description = data.Description,
      Config = data.Config ?? "{}",
      IsActual = data.IsActual,
      Created = DateTimeOffset.Now,
      Synchronized = data.ExternalId is null ? null : data.Synchronized
    };

    item = await _alarmPriorityRepository.CreateAsync(item);

    await _eventService.AddAsync(EventAction.AddAlarmPriority, item.Id, item);

    return item;
  }

  /// <summary>
  /// Items are created one at a time, each with its own validation and event; if one throws, the
  /// items before it have already gone through CreateAsync. A null list throws
  /// NullReferenceException when the loop starts.
  /// </summary>
  public async Task<List<AlarmPriorityModel>> ImportAsync(List<AlarmPriorityModel> data)
  {
    var createdItems = new List<AlarmPriorityModel>();

    foreach (var item in data)
    {
      var createdItem = await CreateAsync(item);
      createdItems.Add(createdItem);
    }

    return createdItems;
  }

  public async Task<AlarmPriorityModel> UpdateAsync(int id, AlarmPriorityModel data)
  {
    if (data is null)
      throw new ArgumentNullException(nameof(data));
    if (string.IsNullOrEmpty(data.Name))
      throw new ArgumentException(nameof(data.Name));
    if (string.IsNullOrEmpty(data.Color))
      throw new ArgumentException(nameof(data.Color));

    var item = await _alarmPriorityRepository.GetAsync(id);
    if (item is null)
      throw new ObjectNotFoundException();

    // ExternalId, IntegrationId and Config are not copied here, so an update leaves their stored
    // values as they were.
    item.ParentId = data.ParentId;
    item.Priority = data.Priority;
    item.Name = data.Name;
    item.Color = data.Color;
    item.Description = data.Description;
    item.IsActual = data.IsActual;
    item.Updated = DateTimeOffset.Now;
    // The stored ExternalId decides this, not the incoming one, so a record created without an
    // ExternalId always keeps Synchronized null.
    item.Synchronized = item.ExternalId is null ? null : data.Synchronized;

    item = await _alarmPriorityRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.UpdateAlarmPriority, item.Id, item);

    return item;
  }

  /// <summary>
  /// The row stays in the table with a Deleted time; the event is still recorded after the update.
  /// </summary>
  public async Task<AlarmPriorityModel> DeleteAsync(int id, bool force = false)
  {
    var item = await _alarmPriorityRepository.GetAsync(id);
    if (item is null)
      throw new ObjectNotFoundException();

    item.Deleted = DateTimeOffset.Now;

    item = await _alarmPriorityRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.DeleteAlarmPriority, item.Id, item);

    return item;
  }
}
