/*
 * Adds the maintenance service to dependency injection as scoped, one instance per scope, and adds
 * no entity configuration to the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Maintenance.Interfaces;
using Sakura.Modules.Maintenance.Services;

namespace Sakura.Modules.Maintenance;


public class MaintenanceModule : IModule
{
    
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<IMaintenanceService, MaintenanceService>();
    }

    public void SetupContext(ModelBuilder builder)
    {
    }
}
