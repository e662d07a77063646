/*
 * Applies business rules to glossary meta writes and then logs an event for each one. Create and
 * update check that a name is present and turn Attributes and Config into JSON text. They set
 * timestamps and keep Synchronized only for externally linked records. Each method stores the
 * record through the repository before recording the event. Import runs Create once per item, and
 * delete only stamps Deleted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.GlossaryMeta.Interfaces;
using Sakura.Modules.GlossaryMeta.Models;

namespace Sakura.Modules.GlossaryMeta.Services
{
  public class GlossaryMetaService : IGlossaryMetaService
  {
    private readonly IGlossaryMetaRepository _glossaryMetaRepository;
    private readonly IEventService _eventService;

    public GlossaryMetaService(
      IGlossaryMetaRepository glossaryMetaRepository,
      IEventService eventService)
    {
      _glossaryMetaRepository = glossaryMetaRepository;
      _eventService = eventService;
    }

    public async Task<GlossaryMetaModel> CreateAsync(GlossaryMetaModel data)
    {
      if (data == null)
        throw new System.ArgumentNullException(nameof(data));

      // Both null and "" fail here.
      if (string.IsNullOrEmpty(data.Name))
        throw new System.ArgumentException(nameof(data.Name));

      // Only the listed fields are copied. Any Id, IntegrationId, Updated or Deleted in the input
      // is ignored.
      var itemModel = new GlossaryMetaModel
      {
        ExternalId = data.ExternalId,
        Name = data.Name,
        Description = data.Description,
        Attributes = data.Attributes as string ?? JsonConvert.SerializeObject(data.Attributes),
        Config = data.Config as string ?? JsonConvert.SerializeObject(data.Config),
        IsActual = data.IsActual,
        Created = System.DateTimeOffset.Now,
        Synchronized = data.ExternalId == null ? null : data.Synchronized
      };

      var item = await _glossaryMetaRepository.CreateAsync(itemModel);

      // Runs after the save so the event carries the stored Id.
      await _eventService.AddAsync(EventAction.AddGlossaryMeta, item.Id, item);
      return item;
    }

    public async Task<List<GlossaryMetaModel>> ImportAsync(List<GlossaryMetaModel> items)
    {
      var result = new List<GlossaryMetaModel>();

      // Items are created one at a time and in order. An exception stops the loop, and this method
      // does not undo items already created.
      foreach (var item in items)
      {
        var createdItem = await CreateAsync(item);
        result.Add(createdItem);
      }

      return result;
    }

    public async Task<GlossaryMetaModel> UpdateAsync(int id, GlossaryMetaModel data)
    {
      if (data == null)
        throw new System.ArgumentNullException(nameof(data));

      if (string.IsNullOrEmpty(data.Name))
        throw new System.ArgumentException(nameof(data.Name));

      // Loaded through the repository, so a soft-deleted record is treated as not found.
      var item = await _glossaryMetaRepository.GetAsync(id);

      if (item == null)
        throw new ObjectNotFoundException();

      item.Name = data.Name;
      item.Description = data.Description;
      item.Attributes = data.Attributes as string ?? JsonConvert.SerializeObject(data.Attributes);
      item.Config = data.Config as string ?? JsonConvert.SerializeObject(data.Config);
      item.IsActual = data.IsActual;
      item.Updated = System.DateTimeOffset.Now;
      // The stored ExternalId decides this; update never changes ExternalId or IntegrationId.
      item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

      item = await _glossaryMetaRepository.UpdateAsync(item);

      await _eventService.AddAsync(EventAction.UpdateGlossaryMeta, item.Id, item);
      return item;
    }

    public async Task<GlossaryMetaModel> DeleteAsync(int id)
    {
      var item = await _glossaryMetaRepository.GetAsync(id);

      if (item == null)
        throw new ObjectNotFoundException();

      // Soft delete: the row stays, but the query filter hides it from later reads.
      item.Deleted = System.DateTimeOffset.Now;
      item = await _glossaryMetaRepository.UpdateAsync(item);

      await _eventService.AddAsync(EventAction.DeleteGlossaryMeta, item.Id, item);
      return item;
    }
  }
}
