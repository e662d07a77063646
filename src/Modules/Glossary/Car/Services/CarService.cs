/*
 * Manages car records with the same flow as the other glossary services: validate, build or change
 * the entity, save it through the repository, then record an event through IEventService so the
 * event carries the saved Id. SyncByIntegration connects external data to this flow. It finds a
 * car by ExternalId, then either creates a new car through CreateAsync or updates the existing one
 * through UpdateAsync, so synced records pass the same validation and events.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Utils;

namespace Sakura.Modules.Glossary.Car.Services;

public class CarService : ICarService
{
  private readonly ICarRepository _carRepository;
  private readonly IEventService _eventService;

  public CarService(ICarRepository carRepository, IEventService eventService)
  {
    _carRepository = carRepository;
    _eventService = eventService;
  }

  public async Task<CarModel> CreateAsync(CarModel data)
  {
    if (data is null)
      throw new ArgumentNullException(nameof(data));
    // Brand and Number are required; a null or empty value throws ArgumentException naming the
    // field.
    if (string.IsNullOrEmpty(data.Brand))
      throw new ArgumentException(nameof(data.Brand));
    if (string.IsNullOrEmpty(data.Number))
      throw new ArgumentException(nameof(data.Number));

    // Only the listed fields come from input; Id, Updated and Deleted sent by the caller are not
    // carried over.
    var item = new CarModel
    {
      ExternalId = data.ExternalId,
      IntegrationId = data.IntegrationId,

      AccessCardId = data.AccessCardId,
      Brand = data.Brand,
      Number = data.Number,
      TrailerNumber = data.TrailerNumber,
      IsActual = data.IsActual,
      Created = DateTimeOffset.Now,
      Synchronized = data.ExternalId is null ? null : data.Synchronized
    };

    item = await _carRepository.CreateAsync(item);

    await _eventService.AddAsync(EventAction.AddCar, item.Id, item);

    return item;
  }

  /// <summary>
  /// Sequential creation: each car is validated and evented separately, and an exception stops the
  /// loop with earlier cars already created.
  /// </summary>
  public async Task<List<CarModel>> ImportAsync(List<CarModel> items)
  {
    var createdItems = new List<CarModel>();

    foreach (var item in items)
    {
      var createdItem = await CreateAsync(item);
      createdItems.Add(createdItem);
    }

    return createdItems;
  }

  public async Task<CarModel> UpdateAsync(int id, CarModel data)
  {
    if (data is null)
      throw new ArgumentNullException(nameof(data));
    if (string.IsNullOrEmpty(data.Brand))
      throw new ArgumentException(nameof(data.Brand));
    if (string.IsNullOrEmpty(data.Number))
      throw new ArgumentException(nameof(data.Number));

    var item = await _carRepository.GetAsync(id);
    if (item is null)
      throw new ObjectNotFoundException();
    
    // ExternalId and IntegrationId are not copied, so an update never re-links a car to another
    // external record.
    item.Brand = data.Brand;
    item.Number = data.Number;
    item.TrailerNumber = data.TrailerNumber;
    item.IsActual = data.IsActual;
    item.AccessCardId = data.AccessCardId;
    item.Updated = DateTimeOffset.Now;
    // Uses the stored ExternalId, so SyncByIntegration updates keep the new Synchronized time
    // because those records always have one.
    item.Synchronized = item.ExternalId is null ? null : data.Synchronized;

    item = await _carRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.UpdateCar, item.Id, item);

    return item;
  }

  /// <summary>
  /// Soft delete: Deleted is stamped and saved through UpdateAsync, and the force argument does not
  /// change that.
  /// </summary>
  public async Task<CarModel> DeleteAsync(int id, bool force)
  {
    var item = await _carRepository.GetAsync(id);
    if (item is null)
      throw new ObjectNotFoundException();

    item.Deleted = DateTimeOffset.Now;

    item = await _carRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.DeleteCar, item.Id, item);

    return item;
  }

  /// <summary>
  /// Returns null when the stored Synchronized already equals updated. For example, a car synced at
  /// 10:00 is skipped for another 10:00 payload, while a 10:05 payload sets Synchronized to 10:05
  /// first, so the object built from attributes carries it into UpdateAsync. With no match, a new
  /// actual car is built from the external id, time and attributes.
  /// </summary>
  public async Task<GlossaryModel> SyncByIntegration(string externalId, DateTimeOffset updated, IDictionary<string, object> attributes)
  {
    // ищем ТС по внешнему Id
    var existItem = await _carRepository.GetAsMinimalQueryable()
      .Where(u => u.ExternalId == externalId)
      .FirstOrDefaultAsync();

    // если ТС с таким требованием не было найдено, то создаем новое
    if (existItem is null)
    {
      // создание ТС
      var defaultItem = new CarModel
      {
        ExternalId = externalId,
        Synchronized = updated,
        IsActual = true
      };

      // заполнение атрибутов
      var item = ObjectBuilder.CreateByDictionary(defaultItem, attributes);

      // CreateAsync still validates, so attributes that give no Brand or Number make the sync
      // throw ArgumentException instead of creating the car.
      return await CreateAsync(item);
    }
    else
    {
      // если уже синхронизированно, то пропускаем
      if (existItem.Synchronized == updated)
        return null;

      // устанавливаем время синхронизации
      existItem.Synchronized = updated;

      // заполнение атрибутов
      var item = ObjectBuilder.CreateByDictionary(existItem, attributes);

      // обновляем
      return await UpdateAsync(existItem.Id, item);
    }
  }
}
