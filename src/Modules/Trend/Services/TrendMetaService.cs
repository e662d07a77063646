/*
 * Creates, updates and soft-deletes trend meta, and after each change records an event with the
 * matching EventAction. These are the actions TrendMetaHandler watches to make TrendMetaManager
 * reload its meta. Create and update reject a null model, or an empty Tag, Name or Color, before
 * touching the repository.
 */
using Sakura.Core.Exceptions;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Trend.Services;

public class TrendMetaService: ITrendMetaService
{
    private readonly ITrendMetaRepository _trendMetaRepository;
    private readonly IEventService _eventService;

    public TrendMetaService(ITrendMetaRepository trendMetaRepository, IEventService eventService)
    {
        _trendMetaRepository = trendMetaRepository;
        _eventService = eventService;
    }
    
    public async Task<TrendMetaModel> CreateAsync(TrendMetaModel data)
    {
        if(data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (string.IsNullOrEmpty(data.Tag))
        {
            // The exception message is only the property name, such as "Tag".
            throw new ArgumentException(nameof(data.Tag));
        }
        
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }
        
        if (string.IsNullOrEmpty(data.Color))
        {
            throw new ArgumentException(nameof(data.Color));
        }
            
        // Copying selected fields into a new model keeps any caller-supplied Id, Updated or
        // Deleted out of the insert. Config defaults to "{}" so the json column holds a valid
        // empty object. Synchronized is kept only when ExternalId is set.
        var meta = new TrendMetaModel
        {
            ExternalId = data.ExternalId,
            IntegrationId = data.IntegrationId,
            EntityId = data.EntityId,
            Tag = data.Tag,
            Name = data.Name,
            Format = data.Format,
            Color = data.Color,
            Config = data.Config ?? "{}",
            IsActual = data.IsActual,
            Created = DateTimeOffset.Now,
            Synchronized = data.ExternalId == null ? null : data.Synchronized
        };
        
        meta = await _trendMetaRepository.CreateAsync(meta);
        await _eventService.AddAsync(EventAction.AddTrendMeta, meta.Id, meta);
        return meta;
    }
    
    public async Task<TrendMetaModel> UpdateAsync(int id, TrendMetaModel data)
    {
        if(data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        
        if (string.IsNullOrEmpty(data.Tag))
        {
            throw new ArgumentException(nameof(data.Tag));
        }
        
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }
        
        if (string.IsNullOrEmpty(data.Color))
        {
            throw new ArgumentException(nameof(data.Color));
        }
        
        // Validation runs before the lookup, so a bad model throws ArgumentException even for an
        // unknown id.
        var meta = await _trendMetaRepository.GetAsync(id);
        if(meta == null)
        {
            throw new ObjectNotFoundException();
        }
        
        // ExternalId, IntegrationId, Config and Created keep their stored values.
        meta.EntityId = data.EntityId;
        meta.Tag = data.Tag;
        meta.Name = data.Name;
        meta.Format = data.Format;
        meta.Color = data.Color;
        meta.IsActual = data.IsActual;
        meta.Updated = DateTimeOffset.Now;
        // The stored ExternalId, not the incoming one, decides whether Synchronized is kept.
        meta.Synchronized =  meta.ExternalId == null ? null : data.Synchronized;
        meta = await _trendMetaRepository.UpdateAsync(meta);
        await _eventService.AddAsync(EventAction.UpdateTrendMeta, meta.Id, meta);
        return meta;
    }

    public async Task<TrendMetaModel> DeleteAsync(int id)
    {
        var meta = await _trendMetaRepository.GetAsync(id);
        if (meta == null)
        {
            throw new ObjectNotFoundException();
        }

        // Soft delete: the row stays, and the query filter in TrendModule hides it from later
        // queries, including the manager's meta load.
        meta.Deleted = DateTimeOffset.Now;

        meta = await _trendMetaRepository.UpdateAsync(meta);
        await _eventService.AddAsync(EventAction.DeleteTrendMeta, meta.Id, meta);
        return meta;
    }
    
    public async Task DeleteByEntityIdAsync(int entityId)
    {
        // Matches every meta of the entity, whatever its IsActual. Each one is updated and
        // announced separately, so a failure midway leaves the earlier ones deleted.
        var items = await _trendMetaRepository.GetAsync(u => u.EntityId == entityId);
        if (!items.Any())
        {
            return;
        }
        
        foreach (var item in items)
        {
            item.Deleted = DateTimeOffset.Now;
            await _trendMetaRepository.UpdateAsync(item);
            await _eventService.AddAsync(EventAction.DeleteTrendMeta, item.Id, item);   
        }
    }
}
