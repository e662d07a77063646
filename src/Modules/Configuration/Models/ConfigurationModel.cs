/*
 * Root of an imported configuration, grouping entities with dashboards, integrations, trends and
 * symbols. Dashboards, integrations and trends refer to entities by file-local id, so importing
 * them needs the id mapping returned by the unit import.
 */
using System.Collections.Generic;
using Sakura.Modules.Dashboard.Models;
using Sakura.Modules.Glossary.Symbol.Models;
using Sakura.Modules.Integration.Models;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationModel
{
    public List<ConfigurationEntityModel> Entities { get; set; }
    public List<DashboardModel> Dashboards { get; set; }
    public List<IntegrationModel> Integrations { get; set; }
    public List<TrendMetaModel> Trends { get; set; }
    public List<SymbolModel> Symbols { get; set; }
}
