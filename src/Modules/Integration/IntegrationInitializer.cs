/*
 * Async initializer run before the host starts serving: it loads every integration marked IsActual
 * once, then hands the Modbus ones to the Modbus manager and the notification ones to the
 * notification manager. Integrations of any other type are loaded but passed to neither.
 */
using AspNetCore.AsyncInitialization;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Managers;

namespace Sakura.Modules.Integration;

/// <summary>
/// Starts the Modbus slaves and the notifications of the actual integrations.
/// </summary>
public class IntegrationInitializer : IAsyncInitializer
{
    private readonly IIntegrationRepository _integrationRepository;
    private readonly IntegrationModbusManager _modbusManager;
    private readonly IntegrationNotificationManager _notificationManager;

    public IntegrationInitializer(IIntegrationRepository integrationRepository,
        IntegrationModbusManager modbusManager, IntegrationNotificationManager notificationManager)
    {
        _integrationRepository = integrationRepository;
        _modbusManager = modbusManager;
        _notificationManager = notificationManager;
    }

    public async Task InitializeAsync()
    {
        // GetAsMinimalQueryable keeps the read light, and IntegrationModel's query filter leaves
        // deleted rows out.
        var items = await _integrationRepository.GetAsMinimalQueryable().Where(u => u.IsActual).ToListAsync();
        _modbusManager.Setup(items.Where(u => u.Type == IntegrationType.Modbus));
        _notificationManager.Setup(items.Where(u => u.Type == IntegrationType.Notification));
    }
}
