/*
 * Passes hub messages to the singleton TrendMetaManager. Entity updates that carry data are queued
 * as readings stamped with local time. Trend meta events mark the loaded meta as stale. Both
 * handlers return at once, and the write happens later on the manager's timer.
 */
using Sakura.Core.Common;
using Sakura.Core.Dto;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Trend.Dto;
using Sakura.Modules.Trend.Managers;

namespace Sakura.Modules.Trend.Handlers;

internal class TrendMetaHandler: IHubHandler<EntityUpdatedDto>, IHubHandler<EventModel>
{
    private readonly TrendMetaManager _trendMetaManager;
    
    private static readonly EventAction[] TriggerAction = {
        EventAction.AddTrendMeta, 
        EventAction.UpdateTrendMeta, 
        EventAction.DeleteTrendMeta };
    
    public TrendMetaHandler(TrendMetaManager trendMetaManager)
    {
        _trendMetaManager = trendMetaManager;
    }

    public Task Handle(EntityUpdatedDto payload)
    {
        if (payload.Data != null)
        {
            _trendMetaManager.Add(new TrendDataDto
            {
                EntityId = payload.Entity.Id,
                Time = DateTime.Now,
                Data = payload.Data
            });
        }
        
        return Task.CompletedTask;
    }

    public Task Handle(EventModel payload)
    {
        // Only adding, updating or deleting trend meta calls for a reload; other event actions are
        // ignored.
        if (TriggerAction.Contains(payload.Action))
        {
            _trendMetaManager.SyncMeta();
        }

        return Task.CompletedTask;
    }
}
