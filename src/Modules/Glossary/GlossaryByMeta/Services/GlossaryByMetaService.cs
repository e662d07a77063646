/*
 * Creates, bulk-imports, updates and soft-deletes glossary entries scoped to a meta id, writing
 * each change through the repository and then recording a matching event with the saved entry.
 * Update and delete first load the entry and reject it unless it belongs to the given meta id.
 */
using Newtonsoft.Json;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.GlossaryByMeta.Interfaces;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;

namespace Sakura.Modules.Glossary.GlossaryByMeta.Services;
/// <summary>
/// Unlike instructions, entries here have no code and no uniqueness check.
/// </summary>
public class GlossaryByMetaService : IGlossaryByMetaService
{
  private readonly IGlossaryByMetaRepository _glossaryByMetaRepository;
  private readonly IEventService _eventService;

  public GlossaryByMetaService(IGlossaryByMetaRepository glossaryByMetaRepository, IEventService eventService)
  {
    _glossaryByMetaRepository = glossaryByMetaRepository;
    _eventService = eventService;
  }

  public async Task<GlossaryByMetaModel> CreateAsync(int metaId, GlossaryByMetaModel data)
  {
    if (data == null)
    {
      throw new ArgumentNullException(nameof(data));
    }

    // A non-string Attributes value is serialized to JSON, a string is stored unchanged, and a
    // null one becomes the text "null". Synchronized is kept only when the entry has an
    // ExternalId.
    var item = new GlossaryByMetaModel()
    {
      ExternalId = data.ExternalId,
      GlossaryMetaId = metaId,
      Attributes = data.Attributes as string ?? JsonConvert.SerializeObject(data.Attributes),
      IsActual = data.IsActual,
      Created = DateTimeOffset.Now,
      Synchronized = data.ExternalId == null ? null : data.Synchronized
    };

    item = await _glossaryByMetaRepository.CreateAsync(item);

    // The event is recorded after the write so it carries the Id returned by the repository; if
    // the write throws, no event is recorded.
    await _eventService.AddAsync(EventAction.AddGlossaryByMeta, item.Id, item);

    return item;
  }

  /// <summary>
  /// Every item is filed under this metaId, whatever GlossaryMetaId it carries; the first failure
  /// stops the loop.
  /// </summary>
  public async Task<List<GlossaryByMetaModel>> ImportAsync(int metaId, List<GlossaryByMetaModel> items)
  {
    var result = new List<GlossaryByMetaModel>();
    foreach (var item in items)
    {
      // Each entry goes through CreateAsync in turn, so each one gets its own add event.
      var createdItem = await CreateAsync(metaId, item);
      result.Add(createdItem);
    }

    return result;
  }

  public async Task<GlossaryByMetaModel> UpdateAsync(int metaId, long id, GlossaryByMetaModel data)
  {
    if (data == null)
    {
      throw new ArgumentNullException(nameof(data));
    }

    var item = await _glossaryByMetaRepository.GetAsync(id);
    // An entry under another meta id raises the same not-found error as a missing one.
    if (item == null || item.GlossaryMetaId != metaId)
    {
      throw new ObjectNotFoundException();
    }

    // Attributes are replaced as a whole, not merged. GlossaryMetaId and ExternalId stay as
    // stored.
    item.Attributes = data.Attributes as string ?? JsonConvert.SerializeObject(data.Attributes);
    item.IsActual = data.IsActual;
    item.Updated = DateTimeOffset.Now;
    // This checks the stored ExternalId, not the incoming one, so when ExternalId is null,
    // Synchronized is cleared whatever data sends.
    item.Synchronized = item.ExternalId == null ? null : data.Synchronized;

    item = await _glossaryByMetaRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.UpdateGlossaryByMeta, item.Id, item);

    return item;
  }

  public async Task<GlossaryByMetaModel> DeleteAsync(int metaId, long id)
  {
    var item = await _glossaryByMetaRepository.GetAsync(id);
    if (item == null || item.GlossaryMetaId != metaId)
    {
      throw new ObjectNotFoundException();
    }

    // Soft delete; the query filter hides the row afterwards.
    item.Deleted = DateTimeOffset.Now;

    // The row is only marked, so it is saved through UpdateAsync, and the delete event still
    // carries the full entry.
    item = await _glossaryByMetaRepository.UpdateAsync(item);

    await _eventService.AddAsync(EventAction.DeleteGlossaryByMeta, item.Id, item);

    return item;
  }
}
