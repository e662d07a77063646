/*
 * Runs as a background loop that, once a minute, pulls glossary and archive data from remote
 * servers over HTTP and mirrors it into local storage for every active integration of type
 * SyncSakura. Each pass opens one DI scope, reads the integrations and parses each one's JSON
 * config. An integration runs only on passes where the cycle counter is a multiple of its Period.
 * For each configured group, a resource handler fetches the remote list with a bearer token and
 * matches items to local rows by ExternalId (the remote id as a string) and IntegrationId. It then
 * creates or updates them according to the group's TrackCreated and TrackUpdate flags, stamping
 * Synchronized with the remote Updated or Created time so unchanged items are skipped later. Sync
 * and error events are recorded per integration, and a failing integration is logged without
 * stopping the others.
 */
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Sakura.Core;
using Sakura.Core.Common.Models;
using Sakura.Models;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Modules.Glossary.FuelType.Dto;
using Sakura.Modules.Glossary.FuelType.Interfaces;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Integration.BackgroundServices;

/// <summary>
/// Holds only the scope factory, event manager and logger; every repository and service it uses is
/// resolved per pass from a scope created in ProcessingAsync.
/// </summary>
public class IntegrationSyncSakuraBackgroundService : BackgroundService
{
    /// <summary>
    /// Opens a new DI scope per pass so that repositories, services and the ApplicationContext are
    /// fresh on every pass.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Receives the SyncItemIntegration and ErrorIntegration events, each tagged with the
    /// integration id.
    /// </summary>
    private readonly EventManager _eventManager;
    private readonly ILogger<IntegrationDatabaseBackgroundService> _logger;

    /// <summary>
    /// Counts passes and is compared with each integration's Period. As a ushort it wraps from
    /// 65535 back to 0, so spacing around the wrap can differ from Period: with Period 5, both
    /// 65535 and the following 0 are multiples and run back to back.
    /// </summary>
    private ushort _cycleCounter = 0;
    
    public IntegrationSyncSakuraBackgroundService(IServiceScopeFactory serviceScopeFactory, EventManager eventManager, ILogger<IntegrationDatabaseBackgroundService> logger)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _eventManager = eventManager;
        _logger = logger;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Waits one minute (60000 ms) before every pass, the first one included. A
            // cancellation during the wait throws outside the try below, which ends ExecuteAsync.
            await Task.Delay(1 * 60000, stoppingToken);

            // Failures not handled per integration, such as a failed read of the integration list,
            // are logged here, and the loop continues with the next minute.
            try
            {
                await ProcessingAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(ExecuteAsync));
            }
            
            // Incremented whether the pass succeeded or not, so Period counts passes rather than
            // successful runs.
            _cycleCounter++;
        }
    }
    
    private async Task ProcessingAsync()
    {
        // All repositories, services and the ApplicationContext below come from this one scope.
        // They are shared by every integration and group of this pass and disposed when the method
        // returns.
        using var scope = _serviceScopeFactory.CreateScope();
        
        var integrationRepository = scope.ServiceProvider.GetService<IIntegrationRepository>();
        // Only SyncSakura integrations flagged IsActual are synced. The list is re-read every
        // pass, so config changes take effect at the next minute.
        var activeIntegration = await integrationRepository
            .GetAsQueryable()
            .Where(u => u.Type == IntegrationType.SyncSakura && u.IsActual == true)
            .ToListAsync();

        if (activeIntegration.Any())
        {
            foreach (var integration in activeIntegration)
            {
                try
                {
                    // The JSON config supplies Server, Token, Period and Groups. A malformed
                    // config throws here and is handled by the catch below for this integration
                    // only.
                    var integrationConfig = JsonConvert.DeserializeObject<IntegrationSyncSakuraModel>(integration.Config);
                    // With Period 3 the integration runs at counters 0, 3, 6 and so on, which is
                    // every third minute. A Period of 0 throws DivideByZeroException, which lands
                    // in the catch below.
                    if (_cycleCounter % integrationConfig.Period != 0)
                    {
                        continue;
                    }

                    // A new client is created per integration, so its bearer token applies to
                    // every request made by the handlers below.
                    using var httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Authorization = new("Bearer", integrationConfig.Token);
                    // Groups run in config order and each is awaited, so an exception in one skips
                    // the remaining groups of this integration. Resource types without a case are
                    // ignored.
                    foreach (var group in integrationConfig.Groups)
                    {
                        switch (group.Resource)
                        {
                            case ResourceType.GlossaryUnit:
                                await ProcessingUnits(httpClient, scope, integration, integrationConfig, group.SynchronizationType);
                                break;
                            // Operations take no synchronization types; they are pulled whenever
                            // this group is present.
                            case ResourceType.ArchiveOperation:
                                await ProcessingOperations(httpClient, scope, integration, integrationConfig);
                                break;
                            case ResourceType.GlossaryUser:
                                await ProcessingGlossaryUser(httpClient, scope, integration, integrationConfig, group.SynchronizationType);
                                break;
                            case ResourceType.GlossaryCar:
                                await ProcessingGlossaryCar(httpClient, scope, integration, integrationConfig, group.SynchronizationType);
                                break;
                            case ResourceType.GlossaryFuelType:
                                await ProcessingGlossaryFuelType(httpClient, scope, integration, integrationConfig, group.SynchronizationType);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the failure and records an ErrorIntegration event carrying the message,
                    // then the loop moves on to the next integration.
                    _logger.LogError(ex, "ProcessingSync");
                    _eventManager.Add(EventAction.ErrorIntegration, new {IntegrationId = integration.Id, Description = integration.Description, Type = integration.Type, ErrorMessage = ex.Message}, integrationId: integration.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Builds the endpoint by plain concatenation: a Server value S with path "user" gives
    /// "S/api/user".
    /// </summary>
    private string GetRequestUri(IntegrationSyncSakuraModel config, string path)
    {
        return config.Server + "/api/" + path;
    }

    /// <summary>
    /// ExternalId is the id on the remote server and InnerId the local id, so events can map one
    /// to the other.
    /// </summary>
    private void LogSyncItem(IntegrationModel integration, ResourceType resource, int? externalId = null, int? innerId = null)
    {
        // Used by the user, car and fuel type handlers; the unit and operation handlers build the
        // same payload inline.
        _eventManager.Add(EventAction.SyncItemIntegration, new
        {
            IntegrationId = integration.Id,
            Description = integration.Description,
            Type = integration.Type,
            Resource = resource,
            ExternalId = externalId,
            InnerId = innerId
        }, integrationId: integration.Id);
    }
    
    /// <summary>
    /// Mirrors remote users locally. An unmatched remote user is created when TrackCreated is set.
    /// A matched one is updated when TrackUpdate is set and its remote timestamp differs from the
    /// stored Synchronized value.
    /// </summary>
    private async Task ProcessingGlossaryUser(HttpClient httpClient, IServiceScope scope, IntegrationModel integration, IntegrationSyncSakuraModel config, IntegrationSyncSakuraSynchronizedType[] availableTypes)
    {
        var requestUri = GetRequestUri(config, "user");
        // GetStringAsync throws on a non-success status, which ends this integration's pass
        // through the caller's catch.
        var data = await httpClient.GetStringAsync(requestUri);
        var externalItems = JsonConvert.DeserializeObject<List<UserModel>>(data);

        // An empty remote list ends the handler before any repository is touched. Local users are
        // never removed here.
        if (!externalItems.Any())
        {
            return;
        }
        
        var repository = scope.ServiceProvider.GetService<IUserRepository>();
        var service = scope.ServiceProvider.GetService<UserManagerService>();
        // Loads every local user, not only this integration's, because the name filter below needs
        // users with no ExternalId as well.
        var existItems = await repository.GetAsMinimalQueryable().ToListAsync();
        // Drops each remote user whose Name equals that of a local user with no ExternalId. For
        // example, if a local "admin" has no ExternalId, a remote "admin" is neither created nor
        // used to update anything.
        externalItems = externalItems
            .Where(u => !existItems.Any(v => v.ExternalId == null && u.Name == v.Name))
            .ToList();
        
        foreach (var externalItem in externalItems)
        {
            // The match key is the remote Id as a string plus this integration's Id, so the same
            // remote id under another integration counts as a different user.
            var existItem = existItems.FirstOrDefault(u => u.ExternalId == Convert.ToString(externalItem.Id) && u.IntegrationId == integration.Id);
            if (existItem == null)
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated))
                {
                    externalItem.ExternalId = Convert.ToString(externalItem.Id);
                    externalItem.IntegrationId = integration.Id;
                    // Synchronized stores the remote Updated time, or Created if the item was
                    // never updated. Later passes compare against this value.
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    // The new local user gets a random password: 24 random bytes, Base64-encoded
                    // into a 32-character string.
                    externalItem.Password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                    var result = await service.CreateAsync(externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryUser, externalItem.Id, result.Id);
                }
            }
            else
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate))
                {
                    // Equal stamps mean nothing changed since the last sync. Skipping here avoids
                    // an update and an event on every pass.
                    if (existItem.Synchronized == (externalItem.Updated ?? externalItem.Created))
                    {
                        continue;
                    }
                    
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    await service.UpdateAsync(existItem.Id, externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryUser, externalItem.Id, existItem.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Same create and update flow as for users, but without the name filter or password
    /// generation.
    /// </summary>
    private async Task ProcessingGlossaryCar(HttpClient httpClient, IServiceScope scope, IntegrationModel integration, IntegrationSyncSakuraModel config, IntegrationSyncSakuraSynchronizedType[] availableTypes)
    {
        var requestUri = GetRequestUri(config, "car");
        var data = await httpClient.GetStringAsync(requestUri);
        var externalItems = JsonConvert.DeserializeObject<List<CarModel>>(data);

        if (!externalItems.Any())
        {
            return;
        }
        
        var repository = scope.ServiceProvider.GetService<ICarRepository>();
        var service = scope.ServiceProvider.GetService<ICarService>();
        // Unlike the user query, this one keeps only rows linked to this integration, so the match
        // below needs just ExternalId.
        var existItems = await repository.GetAsMinimalQueryable().Where(u => u.ExternalId != null && u.IntegrationId == integration.Id).ToListAsync();

        foreach (var externalItem in externalItems)
        {
            var existItem = existItems.FirstOrDefault(u => u.ExternalId == Convert.ToString(externalItem.Id));
            if (existItem == null)
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated))
                {
                    externalItem.ExternalId = Convert.ToString(externalItem.Id);
                    externalItem.IntegrationId = integration.Id;
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    var result = await service.CreateAsync(externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryCar, externalItem.Id, result.Id);
                }
            }
            else
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate))
                {
                    if (existItem.Synchronized == (externalItem.Updated ?? externalItem.Created))
                    {
                        continue;
                    }
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    await service.UpdateAsync(existItem.Id, externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryCar, externalItem.Id, existItem.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Same flow as for cars, applied to fuel types after converting the remote views to models.
    /// </summary>
    private async Task ProcessingGlossaryFuelType(HttpClient httpClient, IServiceScope scope, IntegrationModel integration, IntegrationSyncSakuraModel config, IntegrationSyncSakuraSynchronizedType[] availableTypes)
    {
        var requestUri = GetRequestUri(config, "fueltype");
        var data = await httpClient.GetStringAsync(requestUri);
        // The remote answers with views, whose Config is parsed JSON.
        var externalItems = JsonConvert.DeserializeObject<List<FuelTypeModelView>>(data).Select(u => u.ToModel()).ToList();

        if (!externalItems.Any())
        {
            return;
        }
        
        var repository = scope.ServiceProvider.GetService<IFuelTypeRepository>();
        var service = scope.ServiceProvider.GetService<IFuelTypeService>();
        var existItems = await repository.GetAsMinimalQueryable().Where(u => u.ExternalId != null && u.IntegrationId == integration.Id).ToListAsync();

        foreach (var externalItem in externalItems)
        {
            var existItem = existItems.FirstOrDefault(u => u.ExternalId == Convert.ToString(externalItem.Id));
            if (existItem == null)
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated))
                {
                    externalItem.ExternalId = Convert.ToString(externalItem.Id);
                    externalItem.IntegrationId = integration.Id;
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    var result = await service.CreateAsync(externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryFuelType, externalItem.Id, result.Id);
                }
            }
            else
            {
                if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate))
                {
                    if (existItem.Synchronized == (externalItem.Updated ?? externalItem.Created))
                    {
                        continue;
                    }
                    externalItem.Synchronized = externalItem.Updated ?? externalItem.Created;
                    await service.UpdateAsync(existItem.Id, externalItem);
                    LogSyncItem(integration, ResourceType.GlossaryFuelType, externalItem.Id, existItem.Id);
                }
            }
        }
    }
    
    /// <summary>
    /// Pulls new operations for each local ASN created by this integration, with one request per
    /// ASN. Only operations numbered above the ASN's LastExternalNumberOperation are requested.
    /// </summary>
    private async Task ProcessingOperations(HttpClient httpClient, IServiceScope scope, IntegrationModel integration, IntegrationSyncSakuraModel config)
    {
        var asnRepository = scope.ServiceProvider.GetService<IAsnRepository>();
        var asn = await asnRepository
            .GetAsMinimalQueryable()
            .Where(u => u.ExternalId != null && u.IntegrationId == integration.Id)
            .ToListAsync();

        // Without linked ASNs no request is made.
        if (!asn.Any())
        {
            return;
        }
        
        var operationService = scope.ServiceProvider.GetService<IOperationService>();

        foreach (var item in asn)
        {
            // Filters by AsnId equal to the remote ASN id (ExternalId parsed back to int) and
            // ExternalNumber greater than the last one seen. An ASN created by CreateEntity starts
            // at 0, so its first query asks for every operation numbered above 0.
            TableFilterModel[] filters =
            {
                new() {Field = "AsnId", Operator = TableFilterOperator.Equal, Value = Convert.ToInt32(item.ExternalId)},
                new() {Field = "ExternalNumber", Operator = TableFilterOperator.GreaterThan, Value = item.LastExternalNumberOperation}
            };

            // Asks for a single page of up to 32767 items ordered by Id. Operations beyond that
            // page are not requested in this pass.
            Dictionary<string, string> requestParams = new()
            {
                {"Page", "0"},
                { "Size", 32767.ToString() },
                { "OrderBy", "Id" },
                { "Filters", JsonConvert.SerializeObject(filters) }
            };

            // Keys and values are joined with "=" and "&" as they stand, with the filters included
            // as raw JSON.
            var queryString = string.Join('&', requestParams.Select(u => u.Key + '=' + u.Value));
            var requestUri = GetRequestUri(config, "operation?" + queryString);
            var data = await httpClient.GetStringAsync(requestUri);
            
            // The response is a page wrapper, and only its Content list is used.
            var operationResult = JsonConvert.DeserializeObject<PageViewModel<FullOperationModel>>(data);
            if (!operationResult.Content.Any())
            {
                continue;
            }

            // Hands the batch to the operation service under the local ASN Id.
            await operationService.SyncByIntegration(item.Id, operationResult.Content.ToList());
            // Records one event per ASN batch, without external or inner ids, unlike the per-item
            // events of the glossary handlers.
            _eventManager.Add(EventAction.SyncItemIntegration, new
            {
                IntegrationId = integration.Id,
                Description = integration.Description,
                Type = integration.Type,
                Resource = ResourceType.ArchiveOperation
            }, integrationId: integration.Id);
        }
    }
    
    /// <summary>
    /// Syncs units together with their entities and the entity parent/child pairs. It updates units
    /// already linked to this integration, then creates missing ones, then inserts hierarchy pairs,
    /// with a single commit at the end. entityMappingIds maps each remote entity id to its local id
    /// and links the three stages.
    /// </summary>
    private async Task ProcessingUnits(HttpClient httpClient, IServiceScope scope, IntegrationModel integration, IntegrationSyncSakuraModel config, IntegrationSyncSakuraSynchronizedType[] availableTypes)
    {
        var requestUri = GetRequestUri(config, "unit");
        var data = await httpClient.GetStringAsync(requestUri);
        // EntityConverter makes every nested entity an AsnModel instance. This lets the later
        // casts to AsnModel for Tzk entities succeed and carry the ASN-specific fields.
        var externalUnits = JsonConvert.DeserializeObject<List<UnitModel>>(data, new EntityConverter());

        if (!externalUnits.Any())
        {
            return;
        }
        
        // The hierarchy is fetched only when remote units exist, and before any local write.
        requestUri = GetRequestUri(config, "entity/hierarchy");
        data = await httpClient.GetStringAsync(requestUri);
        var externalEntityHierarchy = JsonConvert.DeserializeObject<List<EntityHierarchyModel>>(data);
        
        var unitRepository = scope.ServiceProvider.GetService<IUnitRepository>();
        var entityHierarchyRepository = scope.ServiceProvider.GetService<IEntityHierarchyRepository>();
        var unitService = scope.ServiceProvider.GetService<IUnitService>();
        var entityService = scope.ServiceProvider.GetService<IEntityService>();
        var asnService = scope.ServiceProvider.GetService<IAsnService>();

        var externalUnitIds = externalUnits.Select(u => Convert.ToString(u.Id));
        // Loads, with their entities, only local units of this integration whose ExternalId
        // appears in the remote list. Local units missing remotely are left untouched.
        var existUnits = await unitRepository
            .GetAsMinimalQueryable()
            .Include(u => u.Entities)
            .Where(u => externalUnitIds.Contains(u.ExternalId) && u.IntegrationId == integration.Id)
            .ToListAsync();
        // Holds the local hierarchy pairs, so pairs that already exist are not inserted again.
        var existEntityHierarchy = await entityHierarchyRepository.GetAsync();
        
        // Seeded with existing local entities, so hierarchy pairs can reference them even when
        // they are not touched in this pass.
        var entityMappingIds = new Dictionary<int, int>();
        foreach (var existUnit in existUnits)
        {
            foreach (var entity in existUnit.Entities)
            {
                if (entity.ExternalId != null)
                {
                    // Dictionary.Add throws if two local entities share a remote id, which ends
                    // this integration's pass before the transaction opens.
                    entityMappingIds.Add(Convert.ToInt32(entity.ExternalId), entity.Id);
                }
            }
        }
        
        var serviceScopeApplicationContext = scope.ServiceProvider.GetService<ApplicationContext>();
        // Opened on the scope's ApplicationContext before the first write and committed only at
        // the end. If anything throws earlier, await using disposes it uncommitted, which rolls it
        // back.
        await using var transaction = await serviceScopeApplicationContext.Database.BeginTransactionAsync();

        foreach (var existUnit in existUnits)
        {
            var externalUnit = externalUnits.FirstOrDefault(u => Convert.ToString(u.Id) == existUnit.ExternalId);
            if (externalUnit == null)
            {
                continue;
            }
            
            // The unit record needs updating only when TrackUpdate is set and its stored stamp
            // differs from the remote Updated or Created time.
            var isNeedUpdateUnit = availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate) && existUnit.Synchronized != (externalUnit.Updated ?? externalUnit.Created);
            // True if any remote entity is missing locally while TrackCreated is set, or exists
            // with a different stamp while TrackUpdate is set. Local entities absent remotely do
            // not count and are never removed.
            var isNeedUpdateEntities = externalUnit.Entities.Any(u =>
            {
                var existEntity = existUnit.Entities.FirstOrDefault(v => Convert.ToString(u.Id) == v.ExternalId);
                if (existEntity == null)
                {
                    return availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated);
                }
                
                return availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate) && existEntity.Synchronized != (u.Updated ?? u.Created);
            });

            if (isNeedUpdateUnit || isNeedUpdateEntities)
            {
                // An active unit is deactivated before its data or entities change. A unit that is
                // already inactive locally is not switched here.
                if (existUnit.State == UnitState.ACTIVE)
                {
                    await unitService.UpdateStateAsync(existUnit.Id, UnitState.DEACTIVE);
                }

                // The unit record is written only when its own stamp changed; changes to entities
                // alone leave it as it is.
                if (isNeedUpdateUnit)
                {
                    externalUnit.Synchronized = externalUnit.Updated ?? externalUnit.Created;
                    await unitService.UpdateAsync(existUnit.Id, externalUnit);
                    _eventManager.Add(EventAction.SyncItemIntegration, new
                    {
                        IntegrationId = integration.Id,
                        Description = integration.Description,
                        Type = integration.Type,
                        Resource = ResourceType.GlossaryUnit,
                        ExternalId = externalUnit.Id,
                        InnerId = existUnit.Id,
                    }, integrationId: integration.Id);
                }
        
                if (isNeedUpdateEntities)
                {
                    foreach (var externalEntity in externalUnit.Entities)
                    {
                        var existEntity = existUnit.Entities.FirstOrDefault(u => Convert.ToString(externalEntity.Id) == u.ExternalId);
                        if (existEntity == null)
                        {
                            if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated))
                            {
                                var createdEntity = await CreateEntity(externalEntity, existUnit, integration, asnService, entityService);
                                // New entities are added to the mapping so that the hierarchy step
                                // can link them.
                                entityMappingIds.Add(externalEntity.Id, createdEntity.Id);
                                _eventManager.Add(EventAction.SyncItemIntegration, new {
                                    IntegrationId = integration.Id,
                                    Description = integration.Description,
                                    Type = integration.Type,
                                    Resource = ResourceType.GlossaryEntity,
                                    ExternalId = externalEntity.Id,
                                    InnerId = createdEntity.Id
                                }, integrationId: integration.Id);
                            }
                        }
                        else
                        {
                            if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackUpdate))
                            {
                                if (existEntity.Synchronized == (externalEntity.Updated ?? externalEntity.Created))
                                {
                                    continue;
                                }
                                externalEntity.Synchronized = externalEntity.Updated ?? externalEntity.Created;
                                // The local Type decides the service. Tzk entities go through the
                                // ASN service with the remote entity cast to AsnModel, and all
                                // others go through the entity service.
                                if (existEntity.Type == EntityType.Tzk)
                                {
                                    await asnService!.UpdateAsync(existEntity.Id, (AsnModel) externalEntity);
                                }
                                else
                                {
                                    await entityService!.UpdateAsync(existEntity.Id, externalEntity);
                                }

                                _eventManager.Add(EventAction.SyncItemIntegration, new {
                                    IntegrationId = integration.Id,
                                    Description = integration.Description,
                                    Type = integration.Type,
                                    Resource = ResourceType.GlossaryEntity,
                                    ExternalId = externalEntity.Id,
                                    InnerId = existEntity.Id
                                }, integrationId: integration.Id);
                            }
                        }
                    }
                }
                
                // Reactivation follows the remote state. Example: a local ACTIVE unit whose remote
                // copy is DEACTIVE with a new stamp ends up deactivated.
                if (externalUnit.State == UnitState.ACTIVE)
                {
                    await unitService.UpdateStateAsync(existUnit.Id, UnitState.ACTIVE);
                }
            }
        }

        // Missing units are created only when TrackCreated is set. Their entities are then created
        // as well, with no further check.
        if (availableTypes.Contains(IntegrationSyncSakuraSynchronizedType.TrackCreated))
        {
            foreach (var externalUnit in externalUnits)
            {
                var existUnit = existUnits.FirstOrDefault(u => u.ExternalId == Convert.ToString(externalUnit.Id));
                if (existUnit != null)
                {
                    continue;
                }
            
                // Builds a fresh model from selected remote fields instead of saving the remote
                // object. State is not copied here; it is applied after the entities exist.
                var newUnitData = new UnitModel
                {
                    ExternalId = Convert.ToString(externalUnit.Id),
                    IntegrationId = integration.Id,
                    Name = externalUnit.Name,
                    PollingRate = externalUnit.PollingRate,
                    Config = externalUnit.Config,
                    Type = externalUnit.Type,
                    Synchronized = externalUnit.Updated ?? externalUnit.Created
                };

                var createdUnit = await unitService!.CreateAsync(newUnitData);
                _eventManager.Add(EventAction.SyncItemIntegration, new {
                    IntegrationId = integration.Id,
                    Description = integration.Description,
                    Type = integration.Type,
                    Resource = ResourceType.GlossaryUnit,
                    ExternalId = externalUnit.Id,
                    InnerId = createdUnit.Id
                }, integrationId: integration.Id);

                // Each entity of the new unit is created under the new local unit and added to the
                // mapping for the hierarchy step.
                foreach (var externalEntity in externalUnit.Entities)
                {
                    var createdEntity = await CreateEntity(externalEntity, createdUnit, integration, asnService, entityService);
                    entityMappingIds.Add(externalEntity.Id, createdEntity.Id);
                    _eventManager.Add(EventAction.SyncItemIntegration, new {
                        IntegrationId = integration.Id,
                        Description = integration.Description,
                        Type = integration.Type,
                        Resource = ResourceType.GlossaryEntity,
                        ExternalId = externalEntity.Id,
                        InnerId = createdEntity.Id
                    }, integrationId: integration.Id);
                }
                
                // The unit is activated only after all its entities exist, and only if the remote
                // unit is active.
                if (externalUnit.State == UnitState.ACTIVE)
                {
                    await unitService.UpdateStateAsync(createdUnit.Id, UnitState.ACTIVE);
                }
            }
        }

        // Remote parent and child ids are translated into local ids. A pair with an end that has
        // no local entity (not created, e.g. without TrackCreated) is skipped. Pairs already
        // stored locally are dropped, so repeated passes do not insert the same edge twice.
        var externalModifiedHierarchies = externalEntityHierarchy
            .Where(u => entityMappingIds.ContainsKey(u.ParentId) && entityMappingIds.ContainsKey(u.ChildId))
            .Select(u => new EntityHierarchyModel
            {
                ParentId = entityMappingIds[u.ParentId],
                ChildId = entityMappingIds[u.ChildId],
            })
            .Where(u => !existEntityHierarchy.Any(v => v.ParentId == u.ParentId && v.ChildId == u.ChildId))
            .ToList();

        // The bulk insert runs only when there are new pairs to add.
        if (externalModifiedHierarchies.Any())
        {
            await entityHierarchyRepository.CreateBulkAsync(externalModifiedHierarchies);
        }
        
        // Commits the unit, entity and hierarchy writes; this line is reached only if every step
        // above completed.
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Creates a local entity under the given unit from a remote one and stamps Synchronized. Tzk
    /// entities become ASN records with LastExternalNumberOperation set to 0, so the operations
    /// handler first fetches every operation numbered above 0. All other types go to the entity
    /// service.
    /// </summary>
    private async Task<EntityModel> CreateEntity(EntityModel externalEntity, UnitModel unit, IntegrationModel integration, IAsnService asnService, IEntityService entityService)
    {
        if (externalEntity.Type == EntityType.Tzk)
        {
            // The cast relies on EntityConverter having built this object as an AsnModel during
            // deserialization.
            var asnEntityCast = (AsnModel) externalEntity;
            var newAsnData = new AsnModel
            {
                ExternalId = Convert.ToString(externalEntity.Id),
                IntegrationId = integration.Id,
                Name = externalEntity.Name,
                Type = externalEntity.Type,
                Setting = externalEntity.Setting,
                Meta = externalEntity.Meta,
                InstallationName = asnEntityCast.InstallationName,
                SerialNumber = asnEntityCast.SerialNumber,
                TechNumber = asnEntityCast.TechNumber,
                Offset = asnEntityCast.Offset,
                State = asnEntityCast.State,
                DateOfLastVerification = asnEntityCast.DateOfLastVerification,
                Algorithm = asnEntityCast.Algorithm,
                ReasonTransferToRepair = asnEntityCast.ReasonTransferToRepair,
                LastExternalNumberOperation = 0,
                Synchronized = externalEntity.Updated ?? externalEntity.Created
            };
            return await asnService.CreateAsync(unit.Id, newAsnData);
        }
        
        var newEntityData = new EntityModel
        {
            ExternalId = Convert.ToString(externalEntity.Id),
            IntegrationId = integration.Id,
            Name = externalEntity.Name,
            Type = externalEntity.Type,
            Setting = externalEntity.Setting,
            Meta = externalEntity.Meta,
            Synchronized = externalEntity.Updated ?? externalEntity.Created
        };
        return await entityService.CreateAsync(unit.Id, newEntityData);
    }

    /// <summary>
    /// Used only when deserializing units. Newtonsoft calls Create for each object targeting
    /// EntityModel, and this returns an AsnModel every time, whatever the entity's Type.
    /// </summary>
    private class EntityConverter : CustomCreationConverter<EntityModel>
    {
        public override EntityModel Create(Type objectType)
        {
            return new AsnModel();
        }
    }
}
