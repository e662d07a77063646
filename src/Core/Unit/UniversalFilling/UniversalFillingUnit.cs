/*
 * Polling unit for a universal filling device over Modbus TCP or RTU, optionally with a reserve
 * link. Setup builds the transport from the JSON config and hands every entity one shared block
 * transport. Each Execute cycle then connects or backs off, lets the entities read their
 * registers, parses the info block, keeps the device clock in step and watches the device cycle
 * counter to decide the unit state. Every state change is logged as an event, and the model is
 * published to the hub after each cycle and on cleanup.
 */
using Newtonsoft.Json;
using Sakura.Core.Dto;
using Sakura.Core.Entity.Common.Transport.Modbus;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Entity;

namespace Sakura.Core.Unit.UniversalFilling;

public class UniversalFillingUnit : SourceUnit
{
    /// <summary>
    /// Seconds added to the pause after each failed connection attempt.
    /// </summary>
    private const int TimeSleepInPauseState = 10;
        
    private readonly UnitModel _unitModel;
    private readonly UniversalFillingModel _unitData;
    private readonly UniversalFillingConfig _config;
    private IModbusTransport _modbusTransport;

    private ushort _lastCycleCounter;
    /// <summary>
    /// Current pause length in seconds after connection errors; it grows by 10 for each error, up
    /// to 300.
    /// </summary>
    private ushort _nextSleepIfTransportErrorConnect;
        
    public UniversalFillingUnit(UnitModel unitModel, IEnumerable<EntityModel> entities, IServiceProvider serviceProvider)
        : base(entities, serviceProvider)
    {
        // Only models that the factory can instantiate are kept; duplicate entity ids make
        // ToDictionary throw.
        Entities = entities
            .Select(u => (Entity: u, InstanceControl: EntityFactory.GetInstance(u, serviceProvider)))
            .Where(u => u.InstanceControl != null)
            .ToDictionary(u => u.Entity.Id, u => u.InstanceControl);

        _unitModel = unitModel;
        _unitData = new UniversalFillingModel();
        _config = JsonConvert.DeserializeObject<UniversalFillingConfig>(_unitModel.Config);
    }

    #region Base methods
    public override StateUnit GetState()
    {
        return _unitData.Diagnostic.State;
    }

    public override void ResumeExecution()
    {
        // Resuming is allowed only from Pause; any other state throws InvalidOperationException.
        if (_unitData.Diagnostic.State != StateUnit.Pause)
            throw new InvalidOperationException();
        lock(SyncObject)
        {
            // Rebuilds the transport from scratch under the same lock that Execute uses, so no
            // cycle runs partway through the rebuild.
            Cleanup();
            Setup();
        }
    }

    protected override void Setup(ITransport transport = null)
    {
        try
        {
            _modbusTransport = CreateTransport();
            _unitData.Diagnostic.PauseUntil = null;
            _unitData.Diagnostic.IsReserveTransportActive = false;
            _nextSleepIfTransportErrorConnect = 0;

            // All entities share this block transport, so their adjacent register blocks are
            // merged into shared requests. A MaxPacketReadSize of 0 falls back to 50.
            var modbusBlockTransport = new ModbusBlockTransport(
                _modbusTransport, _unitModel.PollingRate, _config.Setting.Data.Common.MaxPacketReadSize
            );

            foreach (var entity in Entities.Values)
            {
                entity.Setup(modbusBlockTransport);
            }
                
            SetState(StateUnit.Initialization);
        }
        catch (Exception ex)
        {
            // After a failed setup, Execute returns at once on every cycle, though the model is
            // still published.
            SetState(StateUnit.InitializationFailed);
            Logger.LogCritical(ex, "Unit setup");
        }
    }

    protected override int Execute()
    {
        // The finally block runs on every path, including the early returns, so the cycle
        // statistics and the hub update happen each time.
        lock(SyncObject)
        try
        {
            try
            {
                if (_unitData.Diagnostic.State == StateUnit.InitializationFailed)
                    return 0;

                // While the unit is paused and the deadline is still ahead, the cycle skips all
                // device access.
                if(_unitData.Diagnostic.State == StateUnit.Pause 
                    && _unitData.Diagnostic.PauseUntil != null && _unitData.Diagnostic.PauseUntil > DateTimeOffset.Now
                    )
                    return 0;

                if(_modbusTransport is ModbusWithReserveTransport reserveTransport)
                {
                    _unitData.Diagnostic.IsReserveTransportActive = reserveTransport.IsReserveTransportActive();
                }

                //Открываем соединение, если оно не установлено
                if (_modbusTransport.GetState() == TransportState.Disconnect
                    || _modbusTransport.GetState() == TransportState.NoConnect)
                {
                    _modbusTransport.Open();
                }
            
                // The state is checked again after any Open call above.
                if (_modbusTransport.GetState() == TransportState.ErrorConnect)
                {
                    _modbusTransport.Close();
                    SetState(StateUnit.Pause);
                    // Backoff trace: successive errors give pauses of 10, 20 and so on, up to 300
                    // seconds. The error after the 300-second pause runs Cleanup and Setup
                    // instead, which sets the pause back to 0 and builds a new transport.
                    if (_nextSleepIfTransportErrorConnect < 300)
                        _nextSleepIfTransportErrorConnect += TimeSleepInPauseState;
                    else
                    {
                        // Происходила ошибка сигнализирующая о том, что трансберт "инвалидный",
                        // Для предотвращения подобного поведения был добавлен пересборка трансберта
                        Cleanup();
                        Setup();
                        return 0;
                    }
                    // This is set after SetState, which clears PauseUntil on a real state change.
                    _unitData.Diagnostic.PauseUntil = DateTimeOffset.Now.AddSeconds(_nextSleepIfTransportErrorConnect);
                    return 0;
                }

                //Чтение данных: 
                // 1. Чтение регистров из RAM памяти устройства
                foreach (var entity in Entities.Values)
                {
                    // Entities read through the shared block transport, which serves cached
                    // buffers while they are fresh.
                    entity.Read();
                }

                //2. Разбор регистров
                ReadData();

                //3. Синхронизация даты на устройстве, если еще не синхронизирована.
                if (!IsReserveControl)
                {
                    // A reserve Slave never writes the device clock.
                    SyncCurrentTime();
                }

                //Если циклический счетчик не изменился, ожидаем следующего цикла.
                //После возобновления счета выполняется прогрузка регистров параметров и регистров управления
                if (_lastCycleCounter == _unitData.Info.CycleCount)
                {
                    // An unchanged counter means the device did not advance, so the cycle ends
                    // here before any settings push.
                    SetState(StateUnit.ExecutionWithoutChangingCycleCount);
                    return 0;
                }
                
                // When the counter moves again after a stall or a pause, the entities push their
                // settings to the device once, unless this unit is a reserve Slave.
                if(_unitData.Diagnostic.State == StateUnit.ExecutionWithoutChangingCycleCount ||
                    _unitData.Diagnostic.State == StateUnit.Pause)
                {
                    if(!IsReserveControl)
                    {
                        foreach (var entity in Entities.Values)
                        {
                            entity.UpdateSettings();
                        }
                    }
                }
                
                // This is recorded only after the settings push, so an exception above leaves the
                // previous value in place.
                _lastCycleCounter = _unitData.Info.CycleCount;
                SetState(StateUnit.Execution);
            }
            catch (Exception ex)
            {
                // Any exception in the cycle is logged and marked as ExecutionWithError, and the
                // loop keeps running.
                SetState(StateUnit.ExecutionWithError);
                Logger.LogError(ex, "Execute");
            }

        }
        finally
        {
            _unitData.Diagnostic.CycleCount++;
            // CycleTime is the duration that SourceUnit measured for the previous cycle, since it
            // is set only after Execute returns. The list keeps the newest 30 entries.
            _unitData.Diagnostic.CycleTime.Add(CycleTime);
            if (_unitData.Diagnostic.CycleTime.Count > 30)
            {
                _unitData.Diagnostic.CycleTime.RemoveRange(0, _unitData.Diagnostic.CycleTime.Count - 30);
            }
            HubManager.Emit(new UnitUpdatedModelDto(_unitModel, _unitData));
        }

        // Always 0, so SourceUnit sleeps exactly the configured period.
        return 0;
    }

    /// <summary>
    /// Entities are cleaned up first, then the link is closed. A failure while closing is logged
    /// and does not stop the state change to Stopped.
    /// </summary>
    protected override void Cleanup()
    {
        foreach (var entity in Entities.Values)
            entity.Cleanup();

        try
        {
            _modbusTransport.Close();
            _modbusTransport = null;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Universal filling unit [Cleanup]");
        }
            
        SetState(StateUnit.Stopped);
        HubManager.Emit(new UnitUpdatedModelDto(_unitModel, _unitData));
    }

    #endregion
        
    #region Processing data

    /// <summary>
    /// Without an Info mapping, the counter is just incremented locally, so the cycle-counter check
    /// always sees progress. With a mapping, the info block is read directly from the device rather
    /// than through the block cache, and parsed into a new Info object.
    /// </summary>
    private void ReadData()
    {
        if (_config.Meta?.MappingTable?.Info == null)
        {
            _unitData.Info.CycleCount ++;
            return;
        }
            
        var infoRegisters = _modbusTransport.ReadRegisters(
            _config.Meta.MappingTable.Info.Offset, 
            _config.Meta.MappingTable.Info.Size);

        _unitData.Info = _config.Meta.MappingTable.Info.Parse(infoRegisters); 
    }

    private void SyncCurrentTime()
    {
        // Does nothing unless a timestamp or date-parts mapping is configured; the timestamp form
        // wins when both exist.
        if(_config.Meta?.MappingTable?.SyncDateByTimestamp == null && _config.Meta?.MappingTable?.SyncDateByDateParts == null)
            return;
            
        var currentDatetime = DateTime.Now;
        // Seconds since 1970-01-01, computed from the local clock rather than UTC.
        var currentTimestamp = (int)((currentDatetime).Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

        // Writing is skipped when the device is within 30 seconds of this clock. The uint minus
        // int difference is computed as long, so a device that is ahead or behind is handled
        // alike. For example, a device 1000 s behind gives 1000, so the clock is written.
        if (Math.Abs(_unitData.Info.CurrentTimestamp - currentTimestamp) < 30)
            return;
            
        if(_config.Meta.MappingTable.SyncDateByTimestamp != null)
        {
            // Writes the four bytes of the int in the machine's byte order, starting at the mapped
            // offset.
            _modbusTransport.WriteRegisters(
                _config.Meta.MappingTable.SyncDateByTimestamp.Offset,
                BitConverter.GetBytes(currentTimestamp)
                );
        }
        else 
        {
            // The date-parts layout is six registers: second, minute, hour, day, month and year.
            _modbusTransport.WriteRegisters(
                _config.Meta.MappingTable.SyncDateByDateParts.Offset,
                new ushort[]
                {
                    (ushort)currentDatetime.Second, 
                    (ushort)currentDatetime.Minute, 
                    (ushort)currentDatetime.Hour, 
                    (ushort)currentDatetime.Day, 
                    (ushort)currentDatetime.Month, 
                    (ushort)currentDatetime.Year
                });
        }
            
        // Each correction is logged with both the device and PC timestamps.
        EventManager.Add(
            Modules.Event.Enums.EventAction.UnitSyncTime,
            new { _unitModel.Id, UnitName = _unitModel.Name,
                UnitTimestamp = _unitData.Info.CurrentTimestamp,
                PcTimestamp = currentTimestamp 
            },
            null,
            _unitModel.Id);
    }
        
    #endregion
                
    #region Other Private methods
    /// <summary>
    /// Указать параметры нового состояния
    /// </summary>
    /// <param name="newState">New state unit</param>
    private void SetState(StateUnit newState)
    {
        // Setting the current state again does nothing: no event is logged, and PauseUntil and the
        // cycle count are kept.
        if(_unitData.Diagnostic.State == newState)
            return;

        var oldState = _unitData.Diagnostic.State;
        // Leaving Stopped or InitializationFailed restarts the connection backoff from zero.
        if(oldState == StateUnit.Stopped || oldState == StateUnit.InitializationFailed)
        {
            _nextSleepIfTransportErrorConnect = 0;
        }
            
        EventManager.Add(
            Modules.Event.Enums.EventAction.UnitChangeState,
            new { _unitModel.Id, UnitName = _unitModel.Name,
                PrevState = _unitData.Diagnostic.State,
                NewState = newState 
            },
            null,
            _unitModel.Id);
            
        _unitData.Diagnostic.State = newState;
        // Every real transition clears the pause deadline and restarts the diagnostic cycle count.
        _unitData.Diagnostic.PauseUntil = null;
        _unitData.Diagnostic.CycleCount = 0;
    }

    private IModbusTransport CreateTransport()
    {
        var primaryTransport = CreateTransport(_config.Setting.Data.Common);
        if(_config.Setting.Data.Reserve == null)
            return primaryTransport;
            
        var reserveTransport = CreateTransport(_config.Setting.Data.Reserve);
        return new ModbusWithReserveTransport(primaryTransport, reserveTransport, _unitModel, EventManager);
    }
        
    /// <summary>
    /// RTU settings build a serial proxy transport. Every other connection type falls back to
    /// Modbus TCP with the IP address, port and read function.
    /// </summary>
    private IModbusTransport CreateTransport(UniversalFillingCommonSettingModel setting)
    {
        // Создание подключения к плате через RTU
        if (setting.ConnectionType == TypeConnection.RTU)
        {
            return new ModbusRtuProxyTransport(
                HubManager,
                setting.ModbusId,
                setting.ComPort,
                setting.Baudrate,
                setting.Parity,
                setting.ReadTimeout,
                setting.WriteTimeout);
        }

        // Создание подключения к плате через TCP/IP
        return new ModbusTCPTransport(
                HubManager,
                setting.ModbusId,
                setting.IpAddress, 
                setting.Port,
                setting.ReadFunction,
                setting.ReadTimeout, 
                setting.WriteTimeout,
                Logger);
    }
    #endregion
}
