/*
 * Abstract base for a device unit. It resolves the hub manager, event manager and logger from the
 * service provider, and reads from AppSettings whether this instance runs as a reserve Slave. It
 * declares the lifecycle that derived classes implement: Setup, repeated Execute and Cleanup, plus
 * GetState and ResumeExecution for outside callers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sakura.Core.Common.Manager;
using Sakura.Core.Entity;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Managers;

namespace Sakura.Core.Unit;

public abstract class Unit
{
    protected readonly IServiceProvider ServiceProvider;
    protected readonly HubManager HubManager;
    protected readonly EventManager EventManager;
    protected readonly ILogger<Unit> Logger;

    /// <summary>
    /// Filled by the derived class and keyed by entity id; it is null until then.
    /// </summary>
    protected Dictionary<int, IEntity<object>> Entities;

    //Константы
    protected const uint CountOfFailedExecuteBeforePause = 5;

    //Переменные состояния
    protected ulong CountSuccessExecute;
    protected ulong CountFaultExecute;

    /// <summary>
    /// Lock that serializes Execute with other state changes such as resuming.
    /// </summary>
    protected readonly object SyncObject = new();

    protected readonly bool IsReserveControl;

    protected Unit(IEnumerable<EntityModel> entities, IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        HubManager = ServiceProvider.GetService<HubManager>();
        EventManager = ServiceProvider.GetService<EventManager>();
        Logger = ServiceProvider.GetService<ILogger<Unit>>();

        var appSetting = serviceProvider.GetService<IOptions<AppSettings>>();
        // True only when a reserve control section exists and its mode is Slave; a missing section
        // yields false.
        IsReserveControl = appSetting.Value.ReserveControlSettings?.Mode == ReserveControlMode.Slave;
    }

    public abstract StateUnit GetState();
    public abstract void ResumeExecution();

    protected abstract void Setup(ITransport transport = null);
    protected abstract int Execute();
    protected abstract void Cleanup();

    public IEntity<object> GetEntityControl(int entityId)
    {
        // Returns null for an unknown entity id instead of throwing.
        Entities.TryGetValue(entityId, out var entity);
        return entity;
    }
}
