/*
 * Registers the dashboard service and repository, and maps `DashboardModel` to the `Dashboard`
 * table in the `system` schema.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Dashboard.Interfaces;
using Sakura.Modules.Dashboard.Models;
using Sakura.Modules.Dashboard.Repositories;
using Sakura.Modules.Dashboard.Services;

namespace Sakura.Modules.Dashboard;

public class DashboardModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<IDashboardService, DashboardService>();
        builder.AddScoped<IDashboardRepository, DashboardRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<DashboardModel>().ToTable("Dashboard", "system");
        // This global filter hides rows whose `Deleted` is set from every query, which is how the
        // service's soft delete takes effect.
        builder.Entity<DashboardModel>().HasQueryFilter(u => u.Deleted == null);
        // `Config` is stored in a json column, although the model holds it as a string.
        builder.Entity<DashboardModel>(u => u.Property(p => p.Config).HasColumnType("json"));
    }
}
