/*
 * Collects reference lists from eleven repositories into one JSON object for an authenticated
 * client, and also exposes the assembly version and a client log sink. GetGlossary awaits each
 * private helper in turn, so the queries run strictly one after another and the total time is
 * their sum. Most helpers keep only IsActual rows and project each row to an anonymous object, so
 * only the listed columns reach the client. Unit types and event actions are built in memory with
 * no database call. Apart from the injected repositories and logger, nothing is shared between
 * requests.
 */
namespace Sakura.Modules.App.Controllers
{
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.AspNetCore.Mvc;
    using Newtonsoft.Json.Linq;
    using Sakura.Core.Locale;
    using Sakura.Modules.Entity.Enums;
    using Sakura.Modules.Entity.Interfaces;
    using Sakura.Modules.Dashboard.Interfaces;
    using Sakura.Modules.Event.Enums;
    using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
    using Sakura.Modules.Glossary.DocumentType.Interfaces;
    using Sakura.Modules.Glossary.FuelType.Interfaces;
    using Sakura.Modules.Glossary.Instruction.Interfaces;
    using Sakura.Modules.Glossary.Symbol.Interfaces;
    using Sakura.Modules.Glossary.TemplateReport.Interfaces;
    using Sakura.Modules.Glossary.Unit.Interfaces;
    using Sakura.Modules.Glossary.Unit.Models;
    using Sakura.Modules.GlossaryMeta.Interfaces;
    using Sakura.Modules.Trend.Interfaces;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// App Controller.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AppController : ControllerBase
    {
        /// <summary>
        /// Each repository feeds exactly one helper below, and the logger is used only by WriteLog.
        /// </summary>
        private readonly IDocumentTypeRepository _documentTypeRepository;
        private readonly IFuelTypeRepository _fuelTypeRepository;
        private readonly ITemplateReportRepository _templateReportRepository;
        private readonly IUnitRepository _unitRepository;
        private readonly IEntityHierarchyRepository _entityHierarchyRepository;
        private readonly IDashboardRepository _dashboardRepository;
        private readonly IInstructionRepository _instructionRepository;
        private readonly IAlarmPriorityRepository _alarmPriorityRepository;
        private readonly ITrendMetaRepository _trendMetaRepository;
        private readonly IGlossaryMetaRepository _glossaryMetaRepository;
        private readonly ISymbolRepository _symbolRepository;
        private readonly ILogger<AppController> _logger;

        /// <summary>
        /// Контроллер.
        /// </summary>
        /// <param name="documentTypeRepository">RepositoryInterface.</param>
        /// <param name="fuelTypeRepository">RepositoryInterface.</param>
        /// <param name="templateReportRepository">RepositoryInterface.</param>
        /// <param name="unitRepository">RepositoryInterface.</param>
        /// <param name="entityHierarchyRepository">RepositoryInterface.</param>
        /// <param name="dashboardRepository">RepositoryInterface.</param>
        /// <param name="instructionRepository">RepositoryInterface.</param>
        /// <param name="alarmPriorityRepository">RepositoryInterface.</param>
        /// <param name="trendMetaRepository">RepositoryInterface.</param>
        /// <param name="glossaryMetaRepository">RepositoryInterface.</param>
        /// <param name="symbolRepository">RepositoryInterface.</param>
        /// <param name="logger">LoggerInterface.</param>
        public AppController(
        IDocumentTypeRepository documentTypeRepository,
        IFuelTypeRepository fuelTypeRepository,
        ITemplateReportRepository templateReportRepository,
        IUnitRepository unitRepository,
        IEntityHierarchyRepository entityHierarchyRepository,
        IDashboardRepository dashboardRepository,
        IInstructionRepository instructionRepository,
        IAlarmPriorityRepository alarmPriorityRepository,
        ITrendMetaRepository trendMetaRepository,
        IGlossaryMetaRepository glossaryMetaRepository,
        ISymbolRepository symbolRepository,
        ILogger<AppController> logger)
        {
            this._documentTypeRepository = documentTypeRepository;
            this._fuelTypeRepository = fuelTypeRepository;
            this._templateReportRepository = templateReportRepository;
            this._unitRepository = unitRepository;
            this._entityHierarchyRepository = entityHierarchyRepository;
            this._dashboardRepository = dashboardRepository;
            this._instructionRepository = instructionRepository;
            this._alarmPriorityRepository = alarmPriorityRepository;
            this._trendMetaRepository = trendMetaRepository;
            this._glossaryMetaRepository = glossaryMetaRepository;
            this._symbolRepository = symbolRepository;
            this._logger = logger;
        }

        /// <summary>
        /// Get the glossary.
        /// </summary>
        /// <returns>ActionResult.</returns>
        [HttpGet("glossary")]
        [Authorize]
        public async Task<ActionResult> GetGlossary()
        {
            // Every await completes before the next query starts, so no two repository queries
            // overlap within one request.
            var documentTypes = await this.GetDocumentTypes();
            var fuelTypes = await this.GetFuelTypes();
            var templateReports = await this.GetTemplateReports();

            // Both of these are synchronous and come from enums in code, not from storage.
            var unitTypes = this.GetUnitTypes();
            var units = await this.GetUnits();

            // This is a dictionary from parent id to child ids, not a list of rows.
            var entityHierarchy = await this.GetEntityHierarchy();

            var eventActions = this.GetEventActionVariants();

            var dashboards = await this.GetDashboards();

            var instructions = await this.GetInstructions();
            var alarmPriorities = await this.GetAlarmPriorities();
            var trendMeta = await this.GetTrendMeta();
            var glossaryByMeta = await this.GetGlossaryByMeta();
            var symbols = await this.GetSymbols();

            // The anonymous object's property names come from the local variable names, so
            // renaming a local also renames the JSON key the client reads.
            return this.Ok(
            new
            {
                documentTypes,
                fuelTypes,
                templateReports,
                unitTypes,
                units,
                entityHierarchy,
                eventActions,
                dashboards,
                instructions,
                alarmPriorities,
                trendMeta,
                glossaryByMeta,
                symbols,
            });
        }

        /// <summary>
        /// Gets the current backend version of the Sakura API
        /// </summary>
        /// <returns>The version as a string</returns>
        [HttpGet("version")]
        public string Get() => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

        /// <summary>
        /// Write logs.
        /// </summary>
        /// <param name="payload">payload.</param>
        /// <returns>ActionResult.</returns>
        [HttpPost("log")]
        public ActionResult WriteLog([FromBody] JObject payload)
        {
            // Only the message property is used, and it is always logged at error level; any other
            // fields in the payload are dropped. The request needs a message property to produce
            // text here.
            this._logger.LogError(payload["message"].ToString());

            // The response is a 200 with an empty body, whatever was logged.
            return this.Ok();
        }

        /// <summary>
        /// The full model objects are returned, not a projection, so every serialized property of
        /// DocumentTypeModel is sent.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<Sakura.Modules.Glossary.DocumentType.Models.DocumentTypeModel>> GetDocumentTypes()
        {
            return await this._documentTypeRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .ToListAsync();
        }

        /// <summary>
        /// ParentId is kept, so each fuel type carries a link to its parent in the flat list.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetFuelTypes()
        {
            return await this._fuelTypeRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .Select(u =>
            new
            {
                u.Id,
                u.ParentId,
                u.Name,
                u.Description,
                u.Color,
            }).ToListAsync();
        }

        /// <summary>
        /// Resource and Script are sent whole for every actual template report, which can make this
        /// list large.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetTemplateReports()
        {
            return await this._templateReportRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .Select(u =>
            new
            {
                u.Id,
                u.Name,
                u.Description,
                u.Resource,
                u.Script,
            }).ToListAsync();
        }

        /// <summary>
        /// Always returns exactly one entry, with its value hard-coded to 0 rather than taken from
        /// the enum member.
        /// </summary>
        private System.Collections.Generic.IEnumerable<object> GetUnitTypes()
        {
#pragma warning disable CS0618 // Type or member is obsolete
            var result = new System.Collections.Generic.List<object>
            {
                new { name = UnitType.UniversalFillingUnit, value = 0 },
            };
#pragma warning restore CS0618 // Type or member is obsolete
            return result;
        }

        /// <summary>
        /// Each unit carries a nested list of its linked entities, reduced to four fields, and EF
        /// Core loads the list as part of the same projection.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetUnits()
        {
            // Units are not filtered by IsActual, unlike most lists here.
            return await this._unitRepository
            .GetAsQueryable()
            .Select(u =>
            new
            {
                u.Id,
                u.Name,
                u.Type,
                u.State,
                u.Config,
                Entities = u
                .Entities
                .Select(r =>
                new
                {
                    r.Id,
                    r.Name,
                    r.Type,
                    r.Config,
                })
                .ToList(),
            })
            .ToListAsync();
        }

        /// <summary>
        /// Loads every hierarchy row into memory and groups it there. For example, rows (1,2),
        /// (1,3) and (4,5) give {1:[2,3], 4:[5]}. An empty table returns the empty seed dictionary.
        /// A duplicate pair adds its child twice, and children keep the order in which the rows
        /// were read.
        /// </summary>
        private async Task<System.Collections.Generic.IDictionary<int, System.Collections.Generic.List<int>>> GetEntityHierarchy()
        {
            var data = await this._entityHierarchyRepository
            .GetAsQueryable()
            .ToListAsync();
            return data
            .Aggregate(new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>(), (acc, u) =>
            {
                // The key must be created first, because Dictionary.Add throws on a duplicate key
                // and indexing a missing key throws KeyNotFoundException.
                if (!acc.ContainsKey(u.ParentId))
                {
                    acc.Add(u.ParentId, new System.Collections.Generic.List<int>());
                }

                acc[u.ParentId].Add(u.ChildId);

                return acc;
            });
        }

        /// <summary>
        /// Pairs every EventAction member with its localized text, in the order Enum.GetValues
        /// returns. The Select is lazy, so EventActionLocale runs when the response is serialized,
        /// not here.
        /// </summary>
        private object GetEventActionVariants()
        {
            return System.Enum
                .GetValues<EventAction>()
                .Select(u => new
                {
                    value = u,
                    text = EventActionLocale.ToString(u),
                });
        }

        private async Task<System.Collections.Generic.IEnumerable<object>> GetDashboards()
        {
            // Only actual dashboards are sent, each with its Config.
            return await this._dashboardRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .Select(u =>
            new
            {
                u.Id,
                u.Name,
                u.Config,
            })
            .ToListAsync();
        }

        /// <summary>
        /// Code is sent alongside the name and description of each actual instruction.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetInstructions()
        {
            return await this._instructionRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .Select(u =>
            new
            {
                u.Id,
                u.Name,
                u.Description,
                u.Code,
            })
            .ToListAsync();
        }

        /// <summary>
        /// Like document types, these are whole entities with no projection, so every serialized
        /// property goes to the client.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetAlarmPriorities()
        {
            return await this._alarmPriorityRepository
            .GetAsQueryable()
            .Where(u => u.IsActual)
            .ToListAsync();
        }

        /// <summary>
        /// Every trend meta row is sent whether or not it is actual, and EntityId links each row to
        /// an entity.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetTrendMeta()
        {
            return await this._trendMetaRepository
            .GetAsQueryable()
            .Select(u =>
            new
            {
                u.Id,
                u.EntityId,
                u.Name,
                u.Tag,
                u.Format,
                u.Color,
                u.Config,
            })
            .ToListAsync();
        }

        private async Task<System.Collections.Generic.IEnumerable<object>> GetGlossaryByMeta()
        {
            // There is no IsActual filter.
            return await this._glossaryMetaRepository
            .GetAsQueryable()
            .Select(u =>
            new
            {
                u.Id,
                u.Name,
                u.Description,
                u.Attributes,
                u.Config,
            })
            .ToListAsync();
        }

        /// <summary>
        /// This query uses GetAsMinimalQueryable instead of GetAsQueryable. It is also the only
        /// list in this controller with an explicit order, by Id, so symbols arrive in a stable
        /// sequence.
        /// </summary>
        private async Task<System.Collections.Generic.IEnumerable<object>> GetSymbols()
        {
            // The == true test keeps only rows whose IsActual is true. If the property were
            // nullable, rows holding null would be excluded as well.
            return await this._symbolRepository
            .GetAsMinimalQueryable()
            .Where(u => u.IsActual == true)
            .OrderBy(u => u.Id)
            .Select(u =>
            new
            {
                u.Id,
                u.Key,
                u.Name,
                u.Description,
                u.Attributes,
                u.Script,
            }).ToListAsync();
        }
    }
}
