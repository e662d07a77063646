/*
 * Registers the integration module with the container and maps its entity. Repositories and
 * services live per scope, the two managers are shared singletons that IntegrationInitializer
 * fills at startup, and two hosted services run in the background.
 */
using AspNetCore.AsyncInitialization;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Integration.BackgroundServices;
using Sakura.Modules.Integration.Handlers;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Managers;
using Sakura.Modules.Integration.Models;
using Sakura.Modules.Integration.Repositories;
using Sakura.Modules.Integration.Services;

namespace Sakura.Modules.Integration;

public class IntegrationModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<IIntegrationRepository, IntegrationRepository>();
        builder.AddScoped<IIntegrationService, IntegrationService>();
        builder.AddScoped<IIntegrationDatabaseService, IntegrationDatabaseService>();

        // The slaves and the notification list live as long as the service.
        builder.AddSingleton<IntegrationModbusManager>();
        builder.AddSingleton<IntegrationNotificationManager>();
        // Registered as an IHubHandler<EventModel>, so it is among the event handlers resolved
        // from a scope.
        builder.AddScoped<IHubHandler<EventModel>, IntegrationProxyHandler>();

        builder.AddHostedService<IntegrationDatabaseBackgroundService>();
        builder.AddHostedService<IntegrationSyncSakuraBackgroundService>();
        // Runs when Program calls InitAsync, before the host starts listening.
        builder.AddAsyncInitializer<IntegrationInitializer>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        // Deleted integrations stay in the table, hidden from every query.
        builder.Entity<IntegrationModel>().ToTable("Integration", "system");
        // Config is stored as PostgreSQL json, which keeps the text as written.
        builder.Entity<IntegrationModel>().Property(u => u.Config).HasColumnType("json");
        builder.Entity<IntegrationModel>().HasQueryFilter(u => u.Deleted == null);
    }
}
