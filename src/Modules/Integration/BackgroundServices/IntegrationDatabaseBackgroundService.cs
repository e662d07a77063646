/*
 * Every minute, this service reads the rows that changed since the last sync from the external
 * databases of active database integrations and passes each row to the matching glossary service.
 * ExecuteAsync repeatedly calls ProcessingSync inside a fresh DI scope. ProcessingSync calls
 * ReadDataForIntegration, which queries each configured table group through SqlKata, and then
 * resolves a synchronization service for each group through GetGlossaryService. The key and
 * timestamp columns are taken out of each row and passed separately to SyncByIntegration, and
 * every success and failure is recorded through the event manager.
 */
using Microsoft.Extensions.Hosting;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Driver.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Glossary.FuelType.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using Sakura.Modules.Resource.Enums;
using SqlKata.Compilers;
using SqlKata.Execution;
using System.Data;
using System.Data.Common;
using Sakura.Core.Factories;

namespace Sakura.Modules.Integration.BackgroundServices
{
    /// <summary>
    /// Интеграция с БД
    /// </summary>
    public class IntegrationDatabaseBackgroundService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly EventManager _eventManager;
        private readonly ILogger<IntegrationDatabaseBackgroundService> _logger;

        /// <summary>
        /// Fixed aliases added to every SELECT, so each row's external key and change timestamp can
        /// be read under known names whatever the external table calls them.
        /// </summary>
        private const string PrimaryColumnName = "PrimaryColumn";
        private const string UpdatedColumnName = "UpdatedColumn";

        public IntegrationDatabaseBackgroundService(
            IServiceProvider serviceProvider,
            EventManager eventManager,
            ILogger<IntegrationDatabaseBackgroundService> logger
        )
        {
            _serviceProvider = serviceProvider;
            _eventManager = eventManager;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // A pass runs to completion before the 60-second wait starts, so passes never overlap.
            // If cancellation happens during Task.Delay, it throws OperationCanceledException and
            // ExecuteAsync ends.
            while (!stoppingToken.IsCancellationRequested)
            {
                // Catches failures outside the per-integration handling, such as loading the
                // integration list. These are logged and the loop goes on.
                try
                {
                    await ProcessingSync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"{nameof(ExecuteAsync)}");
                }

                await Task.Delay(60000, stoppingToken);
            }
        }

        private async Task ProcessingSync()
        {
            // The scope lasts for the whole pass, so the repository and every glossary service
            // resolved in GetGlossaryService share it.
            using var scope = _serviceProvider.CreateScope();
            var integrationRepository = scope.ServiceProvider.GetService<IIntegrationRepository>();

            var activeIntegration = await integrationRepository.GetAsQueryable()
                .Where(u => u.Type == IntegrationType.Database && u.IsActual == true)
                .ToListAsync();

            if (!activeIntegration.Any()) return;

            foreach (var integration in activeIntegration)
            {
                try
                {
                    // Taken before the read starts. A row updated during processing, for example
                    // read starting at 10:00:00 and a row changed at 10:00:05, has an updated
                    // value above the stored mark and is fetched on the next pass.
                    var startReadData = DateTimeOffset.Now;
                    var data = await ReadDataForIntegration(integration, integration.Synchronized);

                    // When nothing is returned, Synchronized is not advanced, so the next pass
                    // queries from the same older timestamp.
                    if (data == null || !data.Any()) continue;

                    foreach (var (group, items) in data)
                    {
                        var service = GetGlossaryService(group.Resource, scope);
                        // Groups whose resource has no synchronization service are skipped without
                        // an event.
                        if (service == null) continue;

                        foreach (var item in items)
                        {
                            try
                            {
                                // If the value is null, Convert.ToString gives null and
                                // Convert.ToDateTime gives DateTime.MinValue.
                                var externalId = Convert.ToString(item[PrimaryColumnName]);
                                var updated = Convert.ToDateTime(item[UpdatedColumnName]);

                                // Removed so that only the mapped resource columns reach
                                // SyncByIntegration as field values.
                                item.Remove(PrimaryColumnName);
                                item.Remove(UpdatedColumnName);

                                var result = await service.SyncByIntegration(externalId, updated, item);
                                // Only a non-null result produces a SyncItemIntegration event,
                                // which links ExternalId to the returned internal Id.
                                if (result != null)
                                {
                                    _eventManager.Add(
                                        EventAction.SyncItemIntegration,
                                        new
                                        {
                                            IntegrationId = integration.Id,
                                            Description = integration.Description,
                                            Type = integration.Type,
                                            Resource = group.Resource,
                                            ExternalId = externalId,
                                            InnerId = result.Id
                                        },
                                        null,
                                        integration.Id
                                    );
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing row is logged and reported, but the remaining rows
                                // still run and Synchronized still advances. That row is fetched
                                // again only if its updated column later rises above the new mark.
                                _logger.LogError(ex, "Sync");
                                _eventManager.Add(
                                    EventAction.ErrorIntegration,
                                    new
                                    {
                                        IntegrationId = integration.Id,
                                        Description = integration.Description,
                                        Type = integration.Type,
                                        ErrorMessage = ex.Message
                                    },
                                    null,
                                    integration.Id
                                );
                            }
                        }
                    }

                    // Reached only when the read and every group finish without an exception
                    // escaping. If one does escape, the old mark stays and the whole window is
                    // read again on the next pass.
                    integration.Synchronized = startReadData;
                    await integrationRepository.UpdateAsync(integration);
                }
                catch (Exception ex)
                {
                    // Covers config, connection and query failures for this integration alone, so
                    // the other integrations still run.
                    _logger.LogError(ex, $"{nameof(ProcessingSync)}");
                    _eventManager.Add(
                        EventAction.ErrorIntegration,
                        new
                        {
                            IntegrationId = integration.Id,
                            Description = integration.Description,
                            Type = integration.Type,
                            ErrorMessage = ex.Message
                        },
                        null,
                        integration.Id
                    );
                }
            }
        }

        private async Task<Dictionary<IntegrationDatabaseGroupModel, List<IDictionary<string, object>>>> ReadDataForIntegration(
            IntegrationModel integration,
            DateTimeOffset? lastUpdated
        )
        {
            // The config is stored as JSON. Groups whose synchronization only goes outward
            // (SakuraToExternal) are left out.
            var integrationConfig = JsonConvert.DeserializeObject<IntegrationDatabaseModel>(integration.Config);
            var availableGroups = integrationConfig.Groups
                .Where(u => u.SynchronizationType != IntegrationDatabaseSynchronizationType.SakuraToExternal)
                .ToList();

            // Returning null makes the caller skip this integration.
            if (!availableGroups.Any()) return null;

            Dictionary<IntegrationDatabaseGroupModel, List<IDictionary<string, object>>> result = new();

            // An empty context is built from the configured connection only to get an open ADO.NET
            // connection that SqlKata's QueryFactory runs on.
            var factory = new RepositoryContextFactory(integrationConfig.Connection.ToString());
            
            await using var db = factory.CreateEmptyDbContext();
            
            await db.Database.OpenConnectionAsync();
            var queryBuilder = new QueryFactory(db.Database.GetDbConnection(), GetCompilerByDatabaseType(integrationConfig.Connection.Type));
            foreach (var group in availableGroups)
            {
                // Each mapped column is selected as "external as key", so rows come back keyed by
                // resource field names. For example, the mapping {"Name": "car_name"} becomes
                // "car_name as Name".
                var query = queryBuilder
                    .Query(group.TableName)
                    .Select(group.ResourceColumnMapping.Select(u => $"{u.Value} as {u.Key}").ToArray())
                    .Select($"{group.PrimaryColumn} as {PrimaryColumnName}", 
                        $"{group.UpdatedColumn} as {UpdatedColumnName}");

                // On the first sync, when Synchronized is null, the whole table is read. After
                // that, only rows whose updated column is strictly greater than the stored mark
                // are read.
                if (lastUpdated.HasValue)
                {
                    query = query.Where(group.UpdatedColumn, ">", lastUpdated);
                }

                var data = await query.GetAsync();
                    
                var mappedData = data
                    .Select(u => (IDictionary<string, object>)u)
                    .ToList();
                // Empty groups are left out of the result. If every group is empty, the caller
                // receives an empty dictionary and skips the integration.
                if (!mappedData.Any()) continue;

                result.Add(group, mappedData);
            }
            // If a query throws, this line is skipped, and the await using disposal of the context
            // handles the connection instead.
            await db.Database.CloseConnectionAsync();
            return result;
        }

        /// <summary>
        /// Maps the configured database type to a SqlKata SQL dialect. Only PostgreSql is mapped;
        /// any other type gives null.
        /// </summary>
        private Compiler GetCompilerByDatabaseType(IntegrationDatabaseType type)
        {
            return type switch
            {
                IntegrationDatabaseType.PostgreSql => new PostgresCompiler(),
                _ => null
            };
        }
        /// <summary>
        /// Resolves the IGlossarySynchronization implementation for a resource from the pass's
        /// scope. Resources not listed give null, which the caller treats as a reason to skip that
        /// group.
        /// </summary>
        private IGlossarySynchronization GetGlossaryService(ResourceType resource, IServiceScope scope)
        {
            return resource switch
            {
                ResourceType.GlossaryCar => scope.ServiceProvider.GetService<ICarService>(),
                ResourceType.GlossaryDriver => scope.ServiceProvider.GetService<IDriverService>(),
                ResourceType.GlossaryFuelType => scope.ServiceProvider.GetService<IFuelTypeService>(),
                ResourceType.GlossaryReportTemplate => scope.ServiceProvider.GetService<ITemplateReportService>(),
                ResourceType.GlossaryDocumentType => scope.ServiceProvider.GetService<IDocumentTypeService>(),
                _ => null
            };
        }
    }
}
