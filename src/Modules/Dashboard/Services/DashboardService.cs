/*
 * Validates and persists dashboard changes, and records an event for each one. Every write saves
 * through the repository first and then logs with the saved item, so the event carries the final
 * id. Deletion is soft: the row stays and gets a timestamp.
 */
using Sakura.Core.Exceptions;
using Sakura.Modules.Dashboard.Interfaces;
using Sakura.Modules.Dashboard.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;

namespace Sakura.Modules.Dashboard.Services;

public class DashboardService : IDashboardService
{
    private readonly IDashboardRepository _dashboardRepository;
    private readonly IEventService _eventService;

    public DashboardService(
        IDashboardRepository dashboardRepository,
        IEventService eventService)
    {
        _dashboardRepository = dashboardRepository;
        _eventService = eventService;
    }

    public async Task<DashboardModel> CreateAsync(DashboardModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // The exception message is the property name, "Name".
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));

        }

        // A fresh entity is built instead of saving `data` directly, so any incoming `Id`,
        // `Updated` or `Deleted` values are dropped.
        var item = new DashboardModel
        {
            IntegrationId = data.IntegrationId,
            ExternalId = data.ExternalId,
            Name = data.Name,
            Description = data.Description,
            IsActual = data.IsActual,
            Config = data.Config,
            Index = data.Index,
            Created = DateTimeOffset.Now,
            Synchronized = data.ExternalId == null ? null : data.Synchronized
        };
        
        item = await _dashboardRepository.CreateAsync(item);

        // This runs after `CreateAsync` so that `item.Id` holds the id the database assigned.
        await _eventService.AddAsync(EventAction.AddDashboard, item.Id, item);

        return item;
    }
    
    public async Task<DashboardModel> UpdateAsync(int id, DashboardModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));

        }
        
        var item = await _dashboardRepository.GetAsync(id);

        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        // `IntegrationId`, `ExternalId` and `Created` are never changed by an update.
        item.Name = data.Name;
        item.Description = data.Description;
        item.IsActual = data.IsActual;
        item.Config = data.Config;
        item.Index = data.Index;
        item.Updated = DateTimeOffset.Now;
        // The stored `ExternalId` decides this, not the incoming one. A dashboard that was created
        // without an external id can never gain a sync time.
        item.Synchronized = item.ExternalId == null ? null : data.Synchronized;
        
        item = await _dashboardRepository.UpdateAsync(item);

        await _eventService.AddAsync(EventAction.UpdateDashboard, item.Id, item);

        return item;
    }

    public async Task<DashboardModel> DeleteAsync(int id)
    {
        var item = await _dashboardRepository.GetAsync(id);

        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        // Marking `Deleted` instead of removing the row means the module's query filter hides it
        // from later reads.
        item.Deleted = DateTimeOffset.Now;
        
        item = await _dashboardRepository.UpdateAsync(item);

        await _eventService.AddAsync(EventAction.DeleteDashboard, item.Id, item);

        return item;
    }
}
