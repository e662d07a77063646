/*
 * Drives one emergency-protection device over a Modbus block transport, and Setup must run first.
 * Setup registers four named register blocks and queues a settings command. Each Read then writes
 * a cycle counter, parses the blocks into the shared PazModel, publishes it, moves the
 * control-interception state machine and runs queued commands. The control methods write a command
 * register and then poll _pazData, which changes only when Read runs, so they time out unless Read
 * keeps being called meanwhile. Only the command list is guarded by _commandsLock.
 */
using System.Reflection;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Dto;
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Command;
using Sakura.Core.Entity.Paz.Enums;
using Sakura.Core.Entity.Paz.MappingTable;
using Sakura.Core.Entity.Paz.Models;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using PazSourceEnum = Sakura.Core.Entity.Paz.Enums.PazSourceEnum;
using PazStateEnum = Sakura.Core.Entity.Paz.Enums.PazStateEnum;

namespace Sakura.Core.Entity.Paz;

/// <summary>
///     Блок аварийной защиты
/// </summary>
public class PazEntity : BaseEntity, IPazEntity<PazModel>
{
    /// <summary>
    ///     Данные АЗ
    /// </summary>
    private PazModel _pazData;

    /// <summary>
    ///     Настройки АЗ
    /// </summary>
    private ConfigurationSetting _setting;

    /// <summary>
    ///     Мета информация АЗ
    /// </summary>
    private PazEntityMeta _meta;

    /// <summary>
    ///     Транспорт
    /// </summary>
    private ModbusBlockTransport _transport;

    /// <summary>
    ///     Счетчик циклов для передачи в АЗ раз в 5 сек
    /// </summary>
    private ushort _cycleCounter;

    /// <summary>
    ///     Предыдущее состояние АЗ
    /// </summary>
    private PazStateEnum _prevState;

    /// <summary>
    ///     Таблица соответствия управления
    /// </summary>
    private PazControlMappingTable _controlMappingTable;

    /// <summary>
    ///     Блокировка списка команд
    /// </summary>
    private readonly object _commandsLock = new();

    /// <summary>
    ///     Создание блока аварийной защиты
    /// </summary>
    public PazEntity(EntityModel entityModel, IServiceProvider serviceProvider) : base(entityModel, serviceProvider)
    {
        Init(entityModel);
        // Setup replaces this model, so GetLastData before Setup returns all-default values.
        _pazData = new PazModel();
    }
    
    /// <summary>
    ///     Инициализация внутренних переменных
    /// </summary>
    /// <param name="entityModel">Модель объекта</param>
    private void Init(EntityModel entityModel)
    {
        // Init does not touch the transport, so the blocks that Setup appended are not registered
        // again when UpdateSettings calls this with a new model.
        EntityModel = entityModel;
        _setting = JsonConvert.DeserializeObject<ConfigurationSetting>(entityModel.Setting);
        _meta = JsonConvert.DeserializeObject<PazEntityMeta>(entityModel.Meta);
        // The write addresses for the cycle counter, source command and command registers come
        // from this cached table, which only Init assigns.
        _controlMappingTable = _meta.MappingTable.Control;
    }

    /// <summary>
    ///     Создание блоков на транспорте
    /// </summary>
    /// <param name="transport">Транспорт</param>
    public void Setup(ITransport transport = null)
    {
        // A transport that is not a ModbusBlockTransport throws InvalidCastException here. A null
        // argument leaves _transport null, so the AppendBlock calls below throw
        // NullReferenceException.
        _transport = (ModbusBlockTransport)transport;
        _cycleCounter = 0;
        // Starting from Work means a first read reporting any other state counts as a change in
        // ProcessState.
        _prevState = PazStateEnum.Work;
        // The new model drops the queued commands and interception state of any earlier Setup. The
        // settings command added next runs on each Read until its Execute returns true.
        _pazData = new PazModel();
        _pazData.Commands.Add(new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider));

        // These block names are the keys ReadData later passes to ReadBlock. The control table
        // gets no block because its registers are only written, one at a time or all zeroed.
        _transport.AppendBlock(this, "Info", _meta.MappingTable.Info.Offset, _meta.MappingTable.Info.Size);
        _transport.AppendBlock(this, "ValveInfo", _meta.MappingTable.ValveInfo.Offset,
            _meta.MappingTable.ValveInfo.Size);
        _transport.AppendBlock(this, "BlockInfo", _meta.MappingTable.BlockInfo.Offset,
            _meta.MappingTable.BlockInfo.Size);
        _transport.AppendBlock(this, "SourceControlInfo", _meta.MappingTable.SourceControlInfo.Offset,
            _meta.MappingTable.SourceControlInfo.Size);
    }

    /// <summary>
    ///     Чтение АЗ
    /// </summary>
    /// <returns>Данные АЗ</returns>
    public PazModel Read()
    {
        // The counter is incremented before the write, so the first Read after Setup writes 1, and
        // a ushort wraps from 65535 to 0. Example: Control.Offset 100 and CycleCount 2 target
        // register 102.
        _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.CycleCount),
            ++_cycleCounter);

        // ReadData must come first, because the dictionary, the emitted update, the interception
        // logic and the commands all read the values it parses into _pazData.
        var data = ReadData();
        var dictData = GetDictionaryData();
        HubManager.Emit(new EntityUpdatedDto(EntityModel, _pazData, data, dictData));

        // This runs before the commands, so the interception state already reflects the
        // source-control registers read in this cycle.
        ProcessInterceptionControl();

        // A command whose Execute returns true leaves the queue. One returning false stays and
        // runs again next cycle. The lock keeps commands added meanwhile from other threads.
        lock (_commandsLock)
        {
            // Execute runs inside the lock, so a slow command holds up UpdateSettings and WriteTag
            // callers until it returns.
            _pazData.Commands = _pazData.Commands
                .Where(u => !u.Execute(dictData))
                .ToList();
        }

        // _prevState is updated even when control is elsewhere, so a state change seen then is not
        // replayed once control returns.
        if (IsAvailableControl())
            ProcessState();
        _prevState = _pazData.Info.State;

        return _pazData;
    }

    /// <summary>
    ///     Обработка нового состояния
    /// </summary>
    private void ProcessState()
    {
        // Comparing with the state saved at the end of the previous Read means each transition is
        // seen once.
        if (_prevState == _pazData.Info.State)
            return;
        switch (_pazData.Info.State)
        {
            case PazStateEnum.Block:
                break;
        }
    }

    /// <summary>
    ///     Обновление настроек
    /// </summary>
    /// <param name="entityModel">Модель объекта</param>
    /// <returns>Результат выполнения</returns>
    /// <exception cref="TransportNotValidStateException">Транспорт не в рабочем состоянии</exception>
    public async Task<bool> UpdateSettings(EntityModel entityModel = null)
    {
        // This throws instead of returning false, so nothing is queued while the transport is out
        // of Work.
        if (_transport.GetState() != TransportState.Work)
            throw new TransportNotValidStateException();
        // With null, the current settings are kept and sent again.
        if (entityModel != null)
            Init(entityModel);

        var command = new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider);
        lock (_commandsLock)
        {
            // Any UpdateSettingCommand still pending is dropped, so only the newest settings are
            // written.
            _pazData.Commands = _pazData.Commands
                .Where(u => u is not UpdateSettingCommand)
                .ToList();
            _pazData.Commands.Add(command);
        }

        // The task completes only after some later Read executes the command.
        return await command.WaitCompleted();
    }

    /// <summary>
    ///     Чтение настроек
    /// </summary>
    /// <returns>Данные настроек</returns>
    public Dictionary<string, object> ReadSettings()
    {
        // The addresses come from the Meta inside the deserialized settings, not from _meta.
        return ReadSettingByMeta(_setting.Meta, _transport);
    }

    /// <summary>
    ///     Обновление мета информации
    /// </summary>
    /// <param name="entityModel">Данные объекта</param>
    public new void UpdateMeta(EntityModel entityModel)
    {
        // Only _meta changes here. The next ReadData parses with the new positions, but the
        // transport blocks from Setup and _controlMappingTable keep their old values.
        _meta = JsonConvert.DeserializeObject<PazEntityMeta>(entityModel.Meta);
    }

    /// <summary>
    ///     Чтение данных с транспорта
    /// </summary>
    /// <returns>Данные с транспорта</returns>
    private ushort[] ReadData()
    {
        // Each block is read under the name given in Setup and parsed with positions relative to
        // that block.
        var infoData = _transport.ReadBlock(this, "Info");
        _pazData.Info = _meta.MappingTable.Info.Parse(infoData);

        var valveInfoData = _transport.ReadBlock(this, "ValveInfo");
        _pazData.ValveInfo = _meta.MappingTable.ValveInfo.Parse(valveInfoData);

        var blockInfoData = _transport.ReadBlock(this, "BlockInfo");
        _pazData.BlockInfo = _meta.MappingTable.BlockInfo.Parse(blockInfoData);

        var sourceControlInfoData = _transport.ReadBlock(this, "SourceControlInfo");
        _pazData.SourceControlInfo = _meta.MappingTable.SourceControlInfo.Parse(sourceControlInfoData);
        // SourceControlInfo registers are parsed but left out of the returned array, which goes
        // only into EntityUpdatedDto.
        return infoData.Concat(valveInfoData).Concat(blockInfoData).ToArray();
    }

    /// <summary>
    ///     Формирование словаря аналогового мнемосхемы
    /// </summary>
    /// <returns>Словарь с данными мнемосхемы</returns>
    private Dictionary<string, Dictionary<string, dynamic>> GetDictionaryData()
    {
        // Commands in Read get this same dictionary. For example, ValveInfo.PositionSp appears
        // under "valveInfo" as "positionSp".
        return new Dictionary<string, Dictionary<string, dynamic>>()
        {
            { "info", TransformObjectToDictionary(_pazData.Info) },
            { "valveInfo", TransformObjectToDictionary(_pazData.ValveInfo) },
            { "blockInfo", TransformObjectToDictionary(_pazData.BlockInfo) },
            { "sourceControlInfo", TransformObjectToDictionary(_pazData.SourceControlInfo) },
        };
    }

    /// <summary>
    ///     Трансформировать модель в словарь
    /// </summary>
    /// <param name="data">Модель</param>
    /// <returns>Словарь</returns>
    private static Dictionary<string, dynamic> TransformObjectToDictionary(object data)
    {
        // The runtime type is used, so every public property, inherited ones included, becomes an
        // entry. If two names differed only in the case of their first letter, ToDictionary would
        // throw ArgumentException.
        var type = data.GetType();
        var properties = type.GetProperties();
        return properties.ToDictionary(
            property => $"{char.ToLower(property.Name[0])}{property.Name.Substring(1)}",
            property => property.GetValue(data));
    }

    /// <summary>
    ///     Освобождение ресурсов
    /// </summary>
    public void Cleanup()
    {
        // After Cleanup, Read and every control method throw NullReferenceException until Setup is
        // called with a transport again.
        _transport.RemoveBlock(this);
        _transport = null;
    }

    /// <summary>
    ///     Получить данные АЗ
    /// </summary>
    /// <returns>Данные АЗ</returns>
    public PazModel GetLastData() => _pazData;

    /// <summary>
    ///     Управление доступно
    /// </summary>
    private bool IsAvailableControl() => _pazData.SourceControlInfo.Source == PazSourceEnum.Sakura;

    /// <summary>
    ///     Перевести в ручной режим
    /// </summary>
    /// <exception cref="AsnIsUnderExternalControlException">АЗ под внешним управлением</exception>
    public async Task ToManual()
    {
        // ToManual, FromManual and ClearError share this guard and write only while this program
        // is the reported control source.
        if (!IsAvailableControl())
            throw new AsnIsUnderExternalControlException();

        _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command),
            (int)PazCommandEnum.ToManual);
        // The state captured here comes from the last Read. The wait ends on any later change of
        // Info.State, not just the one the command asks for.
        await WaitCommandWrite(_pazData.Info.State);
    }

    /// <summary>
    ///     Перевести обратно из ручного режима
    /// </summary>
    /// <exception cref="AsnIsUnderExternalControlException">АЗ под внешним управлением</exception>
    public async Task FromManual()
    {
        if (!IsAvailableControl())
            throw new AsnIsUnderExternalControlException();

        _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command),
            (int)PazCommandEnum.FromManual);
        await WaitCommandWrite(_pazData.Info.State);
    }

    /// <summary>
    ///     Сбросить ошибку  
    /// </summary>
    /// <exception cref="AsnIsUnderExternalControlException">АЗ под внешним управлением</exception>
    public async Task ClearError()
    {
        if (!IsAvailableControl())
            throw new AsnIsUnderExternalControlException();

        _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command),
            (int)PazCommandEnum.ClearBlock);
        await WaitCommandWrite(_pazData.Info.State);
    }

    public Task<bool> RunCommand(string commandName, Dictionary<string, dynamic>? payload = null)
    {
        // The method is not async, so the exception is thrown at the call and not stored in a
        // returned task.
        throw new NotSupportedException();
    }

    public async Task WriteTag(TagModel tag)
    {
        // The tag command is given the raw EntityModel.Meta JSON, not the parsed _meta.
        var command = new WriteTagCommand(tag, EntityModel.Meta, _transport);
        lock (_commandsLock)
        {
            _pazData.Commands.Add(command);
        }
        // A false result from the command becomes SakuraUnitException. Like the settings command,
        // it completes only when Read executes it.
        if (!await command.WaitCompleted())
            throw new SakuraUnitException();
    }

    /// <summary>
    ///     Очистить команды АЗ
    /// </summary>
    private void ClearCommands()
    {
        // Size zeros are written from Offset, which clears the cycle counter, source command and
        // command registers together with any other register in the control block.
        var data = new ushort[_controlMappingTable.Size];
        for (var i = 0; i < data.Length; ++i)
            data[i] = 0;
        _transport.WriteRegisters(_controlMappingTable.Offset, data);
    }

    /// <summary>
    ///     Ожидание выполнения команды
    /// </summary>
    /// <exception cref="TimeoutException">Истекло время ожидания отправки команды</exception>
    private async Task WaitCommandWrite(PazStateEnum state)
    {
        // This polls ten times, one second apart. Example: if the state leaves Work on the third
        // poll, it returns after about 3 s; if it never changes, it gives up after about 10 s.
        for (var i = 0; i < 10; ++i)
        {
            await Task.Delay(1000);

            if (_pazData.Info.State != state)
                return;
        }

        // The control registers are zeroed before the exception, so the unanswered command is
        // withdrawn from the device.
        ClearCommands();
        throw new TimeoutException();
    }

    /// <summary>
    ///     Перехватить управление
    /// </summary>
    public async Task InterceptionControl()
    {
        // Interception starts only from Empty. Any step still in progress, including an unanswered
        // external request, makes this throw.
        if (_pazData.InterceptionState != AsnInterceptionState.Empty)
            throw new AsnPerformsAnotherOperationException();
        if (IsAvailableControl() || _pazData.InterceptionState == AsnInterceptionState.InterceptionControl)
            return;

        // The Require command is paired with the InterceptionControl state and a timestamp.
        // ProcessInterceptionControl clears both after one minute if the device never answers.
        _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
            (ushort)SourceControlCommand.Require);
        ChangeInterceptionState(AsnInterceptionState.InterceptionControl);
        // InterceptionControl changes only when the device reports Confirm or the one-minute reset
        // fires. So unless Confirm arrives within about 10 s, the caller gets TimeoutException
        // while the request stays active.
        await WaitChangedInterceptionState(_pazData.InterceptionState);
    }

    /// <summary>
    ///     Отпустить управление
    /// </summary>
    public async Task ReleaseControl()
    {
        if (!IsAvailableControl())
            throw new AsnIsUnderExternalControlException();

        // A pending external request is confirmed, and an idle state sends Release. Every other
        // interception state returns without writing anything.
        if (_pazData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl)
        {
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                (ushort)SourceControlCommand.Confirm);
            // This state ends when the device reports Work or Confirm.
            ChangeInterceptionState(AsnInterceptionState.ConfirmExternalRequestInterceptionControl);
            await WaitChangedInterceptionState(_pazData.InterceptionState);
            return;
        }

        if (_pazData.InterceptionState == AsnInterceptionState.Empty)
        {
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                (ushort)SourceControlCommand.Release);
            // ReleaseControl survives Work reports and ends on Confirm, on an external request
            // seen while control is still held, or after the one-minute reset.
            ChangeInterceptionState(AsnInterceptionState.ReleaseControl);
            await WaitChangedInterceptionState(_pazData.InterceptionState);
        }
    }

    /// <summary>
    ///     Отклонить запрос на перехват управления
    /// </summary>
    public async Task DeclineExternalRequestInterceptionControl()
    {
        if (!IsAvailableControl())
            throw new AsnIsUnderExternalControlException();

        if (_pazData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl)
        {
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                (ushort)SourceControlCommand.Decline);
            // This state ends when the device reports Work, which also withdraws Decline, or
            // Confirm.
            ChangeInterceptionState(AsnInterceptionState.DeclineExternalRequestInterceptionControl);
            await WaitChangedInterceptionState(_pazData.InterceptionState);
        }
    }

    /// <summary>
    ///     Обработать перехват
    /// </summary>
    private void ProcessInterceptionControl()
    {
        // The one-minute limit covers only the two states this program starts on its own. Example:
        // a Require sent 61 seconds before this Read is withdrawn and the state returns to Empty.
        if ((_pazData.InterceptionState == AsnInterceptionState.InterceptionControl ||
             _pazData.InterceptionState == AsnInterceptionState.ReleaseControl) &&
            _pazData.ChangedInterceptionState != null &&
            DateTime.Now.Subtract(_pazData.ChangedInterceptionState.Value) > TimeSpan.FromMinutes(1))
        {
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                (ushort)SourceControlCommand.NoCommand);
            ChangeInterceptionState(AsnInterceptionState.Empty);
        }

        // The branches are exclusive. A reported state other than Work, Request or Confirm leaves
        // the interception state untouched in the second part of this method.
        if (_pazData.SourceControlInfo.State == SourceControlState.Work)
        {
            // Decline stays in the register until the device is back in Work, and only then is it
            // withdrawn.
            if (_pazData.InterceptionState == AsnInterceptionState.DeclineExternalRequestInterceptionControl)
                _transport.WriteRegister(
                    (ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                    (ushort)SourceControlCommand.NoCommand);

            // Work ends every step except this program's own pending Require or Release, which
            // wait for Confirm or the one-minute reset.
            if (_pazData.InterceptionState is not AsnInterceptionState.Empty
                and not AsnInterceptionState.InterceptionControl
                and not AsnInterceptionState.ReleaseControl)
                ChangeInterceptionState(AsnInterceptionState.Empty);
        }
        else if (_pazData.SourceControlInfo.State == SourceControlState.Request && IsAvailableControl()
                 && _pazData.InterceptionState != AsnInterceptionState.InterceptionControl
                 && _pazData.InterceptionState != AsnInterceptionState.ConfirmExternalRequestInterceptionControl
                 && _pazData.InterceptionState != AsnInterceptionState.DeclineExternalRequestInterceptionControl)
        {
            // A request is raised only while this program holds control and has not already
            // answered it or sent its own Require. While Request persists, the state is set again
            // each cycle and its timestamp is renewed.
            ChangeInterceptionState(AsnInterceptionState.ExternalRequestInterceptionControl);
        }
        else if (_pazData.SourceControlInfo.State == SourceControlState.Confirm)
        {
            // Confirm from the device completes whatever step is pending. This is the path that
            // lets WaitChangedInterceptionState return after Require.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand),
                (ushort)SourceControlCommand.NoCommand);
            ChangeInterceptionState(AsnInterceptionState.Empty);
        }
    }

    /// <summary>
    ///     Изменить состояние перехвата управления
    /// </summary>
    /// <param name="newState">Новое состояние</param>
    private void ChangeInterceptionState(AsnInterceptionState newState)
    {
        // The state and timestamp are always set together, and the timestamp feeds the one-minute
        // check in ProcessInterceptionControl.
        _pazData.InterceptionState = newState;
        _pazData.ChangedInterceptionState = DateTime.Now;
    }

    /// <summary>
    ///     Подождать изменения состояния управления
    /// </summary>
    /// <param name="state">Состояние</param>
    private async Task WaitChangedInterceptionState(AsnInterceptionState state)
    {
        // The polling matches WaitCommandWrite, ten polls one second apart, but no register is
        // reset on timeout. The state remains until ProcessInterceptionControl moves it.
        for (var i = 0; i < 10; ++i)
        {
            await Task.Delay(1000);

            if (_pazData.InterceptionState != state)
                return;
        }

        throw new TimeoutException();
    }
}
