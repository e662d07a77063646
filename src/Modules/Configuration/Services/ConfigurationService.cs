/*
 * Imports a whole configuration bundle inside one database transaction, so either every section
 * lands or none does. Units (entities) are imported first because they return an id-replacement
 * map. The dashboard, integration and trend imports then use that map to rewrite their references.
 * Symbols are imported last and take no map. The transaction is committed only after every step
 * has succeeded.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Sakura.Core;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Modules.Configuration.Services;

public class ConfigurationService : IConfigurationService
{
    private readonly ApplicationContext _context;
    private readonly IUnitConfigurationService _unitConfigurationService;
    private readonly IDashboardConfigurationService _dashboardConfigurationService;
    private readonly IIntegrationConfigurationService _integrationConfigurationService;
    private readonly ITrendConfigurationService _trendConfigurationService;
    private readonly ISymbolConfigurationService _symbolConfigurationService;

    public ConfigurationService(
        ApplicationContext context, 
        IUnitConfigurationService unitConfigurationService,
        IDashboardConfigurationService dashboardConfigurationService,
        IIntegrationConfigurationService integrationConfigurationService,
        ITrendConfigurationService trendConfigurationService,
        ISymbolConfigurationService symbolConfigurationService)
    {
        _context = context;
        _unitConfigurationService = unitConfigurationService;
        _dashboardConfigurationService = dashboardConfigurationService;
        _integrationConfigurationService = integrationConfigurationService;
        _trendConfigurationService = trendConfigurationService;
        _symbolConfigurationService = symbolConfigurationService;
    }

    /// <summary>
    /// `replaceExisting` maps incoming unit ids to existing ones, or to null; when it is omitted,
    /// an empty map is used.
    /// </summary>
    public async Task Import(
        ConfigurationModel configuration,
        Dictionary<int, int?>? replaceExisting = null)
    {
        // `await using` disposes the transaction when the method exits; if any import throws
        // before the commit, EF Core rolls the work back on disposal.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        // This call must run first, because the map it returns is what the later sections use to
        // resolve unit references.
        var replacements = await _unitConfigurationService.Import(
            configuration.Entities,
            replaceExisting ?? new Dictionary<int, int?>());

        // A null or empty section is skipped, so a bundle with only units is valid.
        if (configuration.Dashboards != null && configuration.Dashboards.Any())
        {
            await _dashboardConfigurationService.Import(
                configuration.Dashboards, 
                replacements);
        }

        if (configuration.Integrations != null && configuration.Integrations.Any())
        {
            await _integrationConfigurationService.Import(
                configuration.Integrations,
                replacements);
        }

        if (configuration.Trends != null && configuration.Trends.Any())
        {
            await _trendConfigurationService.Import(
                configuration.Trends,
                replacements);
        }

        if (configuration.Symbols != null && configuration.Symbols.Any())
        {
            await _symbolConfigurationService.Import(configuration.Symbols);
        }
        
        // The commit is reached only when every import has finished without an exception.
        await transaction.CommitAsync();
    }
}
