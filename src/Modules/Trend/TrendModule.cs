/*
 * Registers the trend services and maps the trend tables in the system schema.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common;
using Sakura.Core.Dto;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Trend.Handlers;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Managers;
using Sakura.Modules.Trend.Models;
using Sakura.Modules.Trend.Repositories;
using Sakura.Modules.Trend.Services;

namespace Sakura.Modules.Trend;

public class TrendModule: IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // A singleton, so every scoped TrendMetaHandler feeds the same buffer, timer and meta
        // list.
        builder.AddSingleton<TrendMetaManager>();
        builder.AddScoped<ITrendMetaService, TrendMetaService>();
        // The two registrations give a separate handler instance per interface, and both share the
        // singleton manager.
        builder.AddScoped<IHubHandler<EntityUpdatedDto>, TrendMetaHandler>();
        builder.AddScoped<IHubHandler<EventModel>, TrendMetaHandler>();
        builder.AddScoped<ITrendMetaRepository, TrendMetaRepository>();
        builder.AddScoped<ITrendDataRepository, TrendDataRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<TrendMetaModel>().ToTable("TrendMeta", "system");
        // Hides soft-deleted meta from every query, including TrendMetaManager's reload.
        builder.Entity<TrendMetaModel>().HasQueryFilter(u => u.Deleted == null);
        builder.Entity<TrendMetaModel>()
            .Property(u => u.Config)
            .HasColumnType("json");
        // The same table the manager's COPY command writes to.
        builder.Entity<TrendDataModel>().ToTable("Trend_Data", "system");
    }
}
