/*
 * Creates, updates and soft-deletes integration records, keeping related systems in step with each
 * change. Each operation writes through the repository, records an event with the saved record,
 * and then passes that record to the Modbus or notification manager according to its type. REST
 * API integrations also have a linked user: it is created along with a token on create, updated
 * when IsActual changes, and deleted on delete. Update and delete throw ObjectNotFoundException
 * for an unknown id.
 */
using Newtonsoft.Json;
using Sakura.Core.Exceptions;
using Sakura.Modules.Auth.Services;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Managers;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Services;

public class IntegrationService : IIntegrationService
{
    private readonly IIntegrationRepository _integrationRepository;
    private readonly IntegrationModbusManager _integrationModbusManager;
    private readonly IntegrationNotificationManager _integrationNotificationManager;
    private readonly UserManagerService _userManagerService;
    private readonly AuthService _authService;
    private readonly IEventService _eventService;

    public IntegrationService(IIntegrationRepository integrationRepository,
        IntegrationModbusManager integrationModbusManager,
        IntegrationNotificationManager integrationNotificationManager,
        UserManagerService userManagerService,
        AuthService authService,
        IEventService eventService)
    {
        _integrationRepository = integrationRepository;
        _integrationModbusManager = integrationModbusManager;
        _integrationNotificationManager = integrationNotificationManager;
        _userManagerService = userManagerService;
        _authService = authService;
        _eventService = eventService;
    }
    
    /// <summary>
    /// The record is saved first so it has an Id. For a REST API integration, the method then
    /// creates its user, stores that user's token in Config as JSON with a Token property, and
    /// saves again. The event and the manager both receive this final record.
    /// </summary>
    public async Task<IntegrationModel> CreateAsync(IntegrationModel data)
    {
        data.Created = DateTimeOffset.Now;

        var result = await _integrationRepository.CreateAsync(data);

        if (result.Type == IntegrationType.RestApi)
        {
            var user = await _userManagerService.CreateIntegrationAsync(result);
            
            var token = _authService.GenerateTokenByUser(user);
            
            var config = new {
                Token = token
            };
            result.Config = JsonConvert.SerializeObject(config);
            result = await _integrationRepository.UpdateAsync(result);
        }
        
        await _eventService.AddAsync(EventAction.AddIntegration, result.Id, result);
        UpdatedInManager(result);

        return result;
    }

    public async Task<IntegrationModel> UpdateAsync(int id, IntegrationModel data)
    {
        var result = await _integrationRepository.GetAsync(id);

        if (result == null)
        {
            throw new ObjectNotFoundException();
        }

        // Captured before the overwrite below, so the linked user is updated only when IsActual
        // really changes, for example from true to false.
        var currentIsActualState = result.IsActual;

        result.Description = data.Description;
        result.IsActual = data.IsActual;
        result.Updated = DateTimeOffset.Now;

        // A REST API integration's Config holds its generated token, so the incoming Config is
        // ignored for that type.
        if (result.Type != IntegrationType.RestApi)
        {
            result.Config = data.Config;
        }

        result = await _integrationRepository.UpdateAsync(result);

        if (result.Type == IntegrationType.RestApi && currentIsActualState != data.IsActual)
        {
            await _userManagerService.UpdateIntegrationAsync(result);
        }

        await _eventService.AddAsync(EventAction.UpdateIntegration, result.Id, result);
        
        UpdatedInManager(result);

        return result;
    }

    public async Task<IntegrationModel> DeleteAsync(int id)
    {
        var item = await _integrationRepository.GetAsync(id);

        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        // The linked user is removed before the record is marked deleted. If that call throws, the
        // record stays undeleted.
        if (item.Type == IntegrationType.RestApi)
        {
            await _userManagerService.DeleteIntegrationAsync(item.Id);
        }

        // This is a soft delete: the row is kept with a Deleted timestamp, and the managers still
        // receive it.
        item.Deleted = DateTimeOffset.Now;
        item = await _integrationRepository.UpdateAsync(item);

        await _eventService.AddAsync(EventAction.DeleteIntegration, item.Id, item);
        
        UpdatedInManager(item);

        return item;
    }

    /// <summary>
    /// Only Modbus and notification integrations reach a manager. Other types, including REST API,
    /// are not forwarded.
    /// </summary>
    private void UpdatedInManager(IntegrationModel item)
    {
        if (item.Type == IntegrationType.Modbus)
        {
            _integrationModbusManager.Updated(item);
        }
        
        if (item.Type == IntegrationType.Notification)
        {
            _integrationNotificationManager.Updated(item);
        }
    }
}
