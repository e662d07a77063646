/*
 * Registers the configuration import services in the dependency container as scoped, one instance
 * per scope, and adds no entity mappings of its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Configuration.Services;

namespace Sakura.Modules.Configuration;

public class ConfigurationModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // The coordinating service relies on the five per-section services below, so all of them
        // must be registered here for it to be constructed.
        builder.AddScoped<IConfigurationService, ConfigurationService>();
        builder.AddScoped<IUnitConfigurationService, UnitConfigurationService>();
        builder.AddScoped<IDashboardConfigurationService, DashboardConfigurationService>();
        builder.AddScoped<IIntegrationConfigurationService, IntegrationConfigurationService>();
        builder.AddScoped<ITrendConfigurationService, TrendConfigurationService>();
        builder.AddScoped<ISymbolConfigurationService, SymbolConfigurationService>();
    }

    /// <summary>
    /// Left empty because these services only work through entities that other modules map.
    /// </summary>
    public void SetupContext(ModelBuilder builder)
    {
    }
}
