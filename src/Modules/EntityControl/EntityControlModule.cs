/*
 * Registers the entity-control services and queues UnitInitializer as an async startup
 * initializer. The unit control service is a singleton, so its contents outlive each request,
 * while the other four services get one instance per scope.
 */
using AspNetCore.AsyncInitialization;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.EntityControl.Services;

namespace Sakura.Modules.EntityControl;

public class EntityControlModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // Must stay a singleton, or units that UnitInitializer adds at startup would not be seen
        // by later requests.
        builder.AddSingleton<IUnitControlService, UnitControlService>();
        builder.AddScoped<IAsnControlService, AsnControlService>();
        builder.AddScoped<IEntityControlService, EntityControlService>();
        builder.AddScoped<IAdditiveControlService, AdditiveControlService>();
        builder.AddScoped<IPazControlService, PazControlService>();

        builder.AddAsyncInitializer<UnitInitializer>();
    }

    public void SetupContext(ModelBuilder builder)
    {
    }
}
