/*
 * Drives an additive dosing unit over a Modbus block transport, keeping one shared
 * AdditiveDataModel that every method reads or changes. Setup registers four register blocks and
 * queues two startup commands, and it must run before Read or any control call. Each Read call
 * writes a cycle counter and parses the blocks into the model. It then emits an update, advances
 * the control-interception state machine, runs queued commands and reacts to state changes. The
 * control and interception methods write control registers and then poll the model for up to about
 * ten seconds, so they finish only while Read keeps refreshing it from elsewhere.
 */
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Dto;
using Sakura.Core.Entity.Additive.Enums;
using Sakura.Core.Entity.Additive.MappingTable;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Command;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Core.Entity.Additive
{
    /// <summary>
    /// Объект сущности Дозатора
    /// </summary>
    public class AdditiveEntity : BaseEntity, IAdditiveEntity<AdditiveDataModel>
    {
        /// <summary>
        /// Данные дозатора
        /// </summary>
        private AdditiveDataModel _additiveData;

        /// <summary>
        /// Настройки дозатора
        /// </summary>
        private ConfigurationSetting _setting;

        /// <summary>
        /// Мета дозатора
        /// </summary>
        private AdditiveEntityMeta _meta;

        /// <summary>
        /// Транспорт дозатора
        /// </summary>
        private ModbusBlockTransport _transport;

        /// <summary>
        /// Счетчик циклов обращения к дозатору
        /// </summary>
        private ushort _cycleCounter;

        /// <summary>
        /// Данные предыдущего состояния дозатора
        /// </summary>
        private AdditiveStateEnum _prevState;

        /// <summary>
        /// Данные предыдущего состояния работы дозатора
        /// </summary>
        private int _prevWasFilling = 0;

        /// <summary>
        /// Таблица маппинга
        /// </summary>
        private AdditiveControlMappingTable _controlMappingTable;

        /// <summary>
        /// Блокировка списка команд
        /// </summary>
        private readonly object _commandsLock = new();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="entityModel">Модель сущности</param>
        /// <param name="serviceProvider">Провайдер сервисов</param>
        public AdditiveEntity(EntityModel entityModel, IServiceProvider serviceProvider) : base(entityModel, serviceProvider)
        {
            // Init runs before the data model exists and sets EntityModel, settings, meta and the
            // cached control table; malformed Setting or Meta JSON throws here from the
            // constructor.
            Init(entityModel);
            _additiveData = new AdditiveDataModel();
        }

        /// <summary>
        /// Инициализация данных сущности
        /// </summary>
        /// <param name="entityModel">Модель сущности</param>
        private void Init(EntityModel entityModel)
        {
            EntityModel = entityModel;
            _setting = JsonConvert.DeserializeObject<ConfigurationSetting>(entityModel.Setting);
            _meta = JsonConvert.DeserializeObject<AdditiveEntityMeta>(entityModel.Meta);
            // Cached for all control writes. UpdateSettings refreshes it through Init, while
            // UpdateMeta replaces _meta without touching this field.
            _controlMappingTable = _meta.MappingTable.Control;
        }

        /// <summary>
        /// Установка данных в объекте сущности
        /// </summary>
        /// <param name="transport">Транспорт</param>
        public void Setup(ITransport transport = null)
        {
            // A transport of another type throws InvalidCastException. A null one passes the cast
            // but throws no later than the first AppendBlock below.
            _transport = (ModbusBlockTransport)transport;
            // Resetting the counter, the filling flag, the previous state and the model means a
            // repeated Setup starts with Disable as the last state and discards any commands still
            // queued.
            _cycleCounter = 0;
            _prevWasFilling = 0;
            _prevState = AdditiveStateEnum.Disable;
            _additiveData = new AdditiveDataModel();

            // Queued here so the settings push and tag processing run on the first Read, which
            // hands them the parsed dictionary.
            _additiveData.Commands.Add(new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider));
            _additiveData.Commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
            // Block names must match the names ReadData passes to ReadBlock; offsets and sizes
            // come from the meta mapping table.
            _transport.AppendBlock(this, "Info", _meta.MappingTable.Info.Offset, _meta.MappingTable.Info.Size);
            _transport.AppendBlock(this, "AdditionalInfo", _meta.MappingTable.AdditionalInfo.Offset, _meta.MappingTable.AdditionalInfo.Size);
            _transport.AppendBlock(this, "OperationInfo", _meta.MappingTable.OperationInfo.Offset, _meta.MappingTable.OperationInfo.Size);
            _transport.AppendBlock(this, "SourceControlInfo", _meta.MappingTable.SourceControlInfo.Offset, _meta.MappingTable.SourceControlInfo.Size);
        }

        /// <summary>
        /// Получение данных с объекта сущности
        /// </summary>
        /// <returns>Данные дозатора</returns>
        public AdditiveDataModel Read()
        {
            // The counter is pre-incremented, so the first poll writes 1, and as a ushort it wraps
            // from 65535 to 0.
            _transport.WriteRegister(
               (ushort)(_controlMappingTable.Offset + _controlMappingTable.CycleCount),
               ++_cycleCounter);

            // ReadData replaces Info, AdditionalInfo, OperationInfo and SourceControlInfo on the
            // shared model before anything below inspects them.
            var data = ReadData();
            // Only info and additionalInfo appear here with camel-case keys; queued commands
            // receive this dictionary.
            Dictionary<string, Dictionary<string, object>> dictData = GetDictionaryData();

            // The update is emitted before interception processing, command execution and state
            // handling in this cycle.
            HubManager.Emit(new EntityUpdatedDto(EntityModel, _additiveData, data, dictData));
            ProcessInterceptionControl();

            // A command whose Execute returns true is finished and dropped. The rest are retried
            // on the next poll. The lock keeps commands added meanwhile from other threads.
            lock (_commandsLock)
            {
                _additiveData.Commands = _additiveData.Commands
                    .Where(u => !u.Execute(dictData))
                    .ToList();
            }

            // Under Sakura control, state transitions are handled; otherwise only the end of
            // filling is detected from a bit.
            if (IsAvailableControl())
            {
                ProcessState();
            }
            else
            {
                // Bit 0 of CurrentState is the filling flag: 5 gives 1 and 4 gives 0. A 1 then 0
                // sequence across two polls emits the end-filling event once.
                int isFilling = _additiveData.Info.CurrentState & 1;
                if ((_prevWasFilling != 0) && (isFilling == 0))
                {
                    HubManager.Emit(new AdditiveEndFillingDto(EntityModel, _additiveData.OperationInfo));
                }
                _prevWasFilling = isFilling;
            }

            // Recorded in both branches, so ProcessState reacts only to a state that differs from
            // the previous poll, even right after control returns to Sakura.
            _prevState = _additiveData.Info.State;

            return _additiveData;
        }

        /// <summary>
        /// Settings are written by a queued command that a later Read executes. Awaiting its result
        /// therefore depends on polling continuing.
        /// </summary>
        public async Task<bool> UpdateSettings(EntityModel entityModel = null)
        {
            if (_transport.GetState() != TransportState.Work)
            {
                // Thrown before Init, so a transport outside Work leaves settings and meta
                // unchanged.
                throw new TransportNotValidStateException();
            }

            if (entityModel != null)
            {
                this.Init(entityModel);
            }

            UpdateSettingCommand command = new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider);
            lock (_commandsLock)
            {
                // Any pending settings command is dropped, so at most one is queued and the newest
                // settings win.
                _additiveData.Commands = _additiveData.Commands.Where(u => !(u is UpdateSettingCommand)).ToList();
                _additiveData.Commands.Add(command);
            }

            // The await happens outside the lock; holding it would block Read from running the
            // command.
            return await command.WaitCompleted();
        }

        public Dictionary<string, object> ReadSettings()
        {
            // Settings are read directly through the transport using the layout described in the
            // settings meta.
            return base.ReadSettingByMeta(_setting.Meta, _transport);
        }

        /// <summary>
        /// Обновление метаданных сущности
        /// </summary>
        /// <param name="entityModel">Модель сущности</param>
        public void UpdateMeta(EntityModel entityModel)
        {
            // Only _meta is replaced; the cached control table and the blocks appended in Setup
            // keep their earlier offsets.
            _meta = JsonConvert.DeserializeObject<AdditiveEntityMeta>(entityModel.Meta);
            lock (_commandsLock)
            {
                _additiveData.Commands = _additiveData.Commands
                .Where(u => !(u is ProcessTagCommand))
                .ToList();

                // The new command takes the stored EntityModel and the fresh meta attributes; the
                // argument supplies only the meta.
                _additiveData.Commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
            }
        }

        /// <summary>
        /// Очистка объекта сущности
        /// </summary>
        public void Cleanup()
        {
            // After this, any Read or control call dereferences a null transport and throws.
            _transport.RemoveBlock(this);
            _transport = null;
        }

        /// <summary>
        /// Получение последних данных дозатора
        /// </summary>
        /// <returns>Последние данные дозатора</returns>
        public AdditiveDataModel GetLastData()
        {
            // Returns the same instance that Read keeps mutating, not a snapshot.
            return _additiveData;
        }

        /// <summary>
        /// Обработка состояния
        /// </summary>
        private void ProcessState()
        {
            // Edge-triggered: a state that persists across polls is handled only once.
            if (this._prevState == _additiveData.Info.State)
            {
                return;
            }

            switch (_additiveData.Info.State)
            {
                case AdditiveStateEnum.Disable:
                    // Если устройство выключено - завершаем все команды.
                    this.ClearCommands();
                    return;
                // On entering Finish, the end of filling is reported and Confirm is written to the
                // command register.
                case AdditiveStateEnum.Finish:
                    HubManager.Emit(new AdditiveEndFillingDto(EntityModel, _additiveData.OperationInfo));
                    _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AdditiveCommandEnum.Confirm);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Чтение данных
        /// </summary>
        /// <returns>Даннные в формате массива байт</returns>
        private ushort[] ReadData()
        {
            // Each buffer is parsed by the matching mapping table, whose properties give register
            // indexes inside the block.
            ushort[] infoBuffer = _transport.ReadBlock(this, "Info");
            _additiveData.Info = _meta
                .MappingTable
                .Info
                .Parse(infoBuffer);

            ushort[] additionalBuffer = _transport.ReadBlock(this, "AdditionalInfo");
            _additiveData.AdditionalInfo = _meta
                .MappingTable
                .AdditionalInfo
                .Parse(additionalBuffer);

            ushort[] operationBuffer = _transport.ReadBlock(this, "OperationInfo");
            _additiveData.OperationInfo = _meta
                .MappingTable
                .OperationInfo
                .Parse(operationBuffer);

            ushort[] sourceBuffer = _transport.ReadBlock(this, "SourceControlInfo");
            _additiveData.SourceControlInfo = _meta
               .MappingTable
               .SourceControlInfo
               .Parse(sourceBuffer);

            // Raw registers are concatenated as info, additional, operation; SourceControlInfo is
            // parsed but not included.
            return infoBuffer.Concat(additionalBuffer).Concat(operationBuffer).ToArray();
        }

        /// <summary>
        /// Получить прочитанные данные в виде словаря
        /// </summary>
        /// <returns>Словарь данных</returns>
        private Dictionary<string, Dictionary<string, object>> GetDictionaryData()
        {
            // A new dictionary is built each poll, so commands never share one between cycles.
            return new()
            {
                { "info", TransformObjectToDictionary(_additiveData.Info) },
                { "additionalInfo", TransformObjectToDictionary(_additiveData.AdditionalInfo) }
            };
        }

        /// <summary>
        /// Трансфомация объекта в словарь
        /// </summary>
        /// <param name="data">Объект для трансформации</param>
        /// <returns>Словарь</returns>
        private static Dictionary<string, object> TransformObjectToDictionary(object data)
        {
            var type = data.GetType();
            // Keys lower-case only the first letter, so CurrentState becomes currentState. Two
            // properties differing only in that letter's case would make ToDictionary throw.
            return type.GetProperties().ToDictionary(
                property => $"{char.ToLower(property.Name[0])}{property.Name.Substring(1)}",
                property => property.GetValue(data));
        }

        /// <summary>
        /// Получение признака доступности управления дозатором для АСН
        /// </summary>
        /// <returns>Признак доступности управления дозатором для АСН</returns>
        private bool IsAvailableControl()
        {
            // Control belongs to this system only while the unit reports Sakura as its source.
            return _additiveData.Info.Source == AdditiveSourceEnum.Sakura;
        }

        public async Task Start(AdditiveTaskModel task)
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            // A missing dose or speed is sent as 0.
            float dose = task.Dose.GetValueOrDefault();
            float speed = task.Speed.GetValueOrDefault();
            // Each float becomes four bytes in the platform byte order and is split into two
            // registers by the helper.
            ushort[] doseBuffer = ModbusRegisterHelper.GetRegistersFromBytes(BitConverter.GetBytes(dose));
            ushort[] speedBuffer = ModbusRegisterHelper.GetRegistersFromBytes(BitConverter.GetBytes(speed));

            // Six consecutive registers from Mode are written as mode, Set, two dose words and two
            // speed words. This relies on the device layout placing Command, Dose and Speed right
            // after Mode, since those mapping fields are not used here.
            _transport.WriteRegisters((ushort)(_controlMappingTable.Offset + _controlMappingTable.Mode), new ushort[] { (ushort)task.Mode, (ushort)AdditiveCommandEnum.Set, doseBuffer[0], doseBuffer[1], speedBuffer[0], speedBuffer[1] });
            // The state captured before the write is the baseline; any later change reported by
            // Read counts as success.
            await this.WaitCommandWrite(_additiveData.Info.State);
        }

        public async Task Launch()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            // A single write to the command register; Stop, Pause and Continue below follow the
            // same pattern with other codes.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AdditiveCommandEnum.Start);
            await this.WaitCommandWrite(_additiveData.Info.State);
        }

        public async Task Stop()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AdditiveCommandEnum.Stop);
            await this.WaitCommandWrite(_additiveData.Info.State);
        }

        public async Task Pause()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AdditiveCommandEnum.Pause);
            await this.WaitCommandWrite(_additiveData.Info.State);
        }

        public async Task Continue()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AdditiveCommandEnum.Resume);
            await this.WaitCommandWrite(_additiveData.Info.State);
        }

        private void ClearCommands()
        {
            // Size registers from the control block Offset are overwritten with zero, including
            // mode, command and source command.
            ushort[] buffer = new ushort[_controlMappingTable.Size];
            for(int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0x00;
            }
            _transport.WriteRegisters(_controlMappingTable.Offset, buffer);
        }

        private async Task WaitCommandWrite(AdditiveStateEnum state)
        {
            // Ten one-second checks give about ten seconds. Any state change returns, even to a
            // state the command did not aim for.
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(1000);
                if (this._additiveData.Info.State != state)
                {
                    return;
                }
            }

            // On timeout the control block is zeroed so a stale command is not acted on later, and
            // the caller gets TimeoutException.
            this.ClearCommands();
            throw new TimeoutException();
        }

        public Task<bool> RunCommand(string commandName, Dictionary<string, object> payload = null)
        {
            // Named commands are not supported for this entity; callers always get
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public async Task WriteTag(TagModel tag)
        {
            // The tag command receives the raw meta JSON string and the transport. It runs on a
            // later Read, and a false result becomes SakuraUnitException.
            WriteTagCommand command = new WriteTagCommand(tag, this.EntityModel.Meta, this._transport);
            lock (_commandsLock)
            {
                this._additiveData.Commands.Add(command);
            }
            if (!await command.WaitCompleted())
            {
                throw new SakuraUnitException();
            }
        }

        public async Task InterceptionControl()
        {
            // Any interception exchange still in progress rejects a new request.
            if (this._additiveData.InterceptionState != AsnInterceptionState.Empty)
            {
                throw new AsnPerformsAnotherOperationException();
            }

            // When control is already Sakura's, nothing is written.
            if (this.IsAvailableControl() || this._additiveData.InterceptionState == AsnInterceptionState.InterceptionControl)
            {
                return;
            }

            // Taking over is allowed only while the unit is in Disable, Stop or BlockInterrupt.
            if (this._additiveData.Info.State != AdditiveStateEnum.Disable
                && this._additiveData.Info.State != AdditiveStateEnum.Stop
                && this._additiveData.Info.State != AdditiveStateEnum.BlockInterrupt)
            {
                throw new AsnIsNotInAllowedStateException();
            }

            this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Require);
            ChangeInterceptionState(AsnInterceptionState.InterceptionControl);
            // This returns once ProcessInterceptionControl moves the local state, for example on
            // Confirm. The local timeout is one minute but this wait lasts ten seconds, so it can
            // throw while the request stays pending.
            await WaitChangedInterceptionState(this._additiveData.InterceptionState);
        }

        /// <summary>
        /// ReleaseControl confirms an external request when one is pending or otherwise releases
        /// control when idle. In any other interception state it passes the checks and does
        /// nothing.
        /// </summary>
        public async Task ReleaseControl()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            if (this._additiveData.Info.State != AdditiveStateEnum.Disable
                && this._additiveData.Info.State != AdditiveStateEnum.Stop
                && this._additiveData.Info.State != AdditiveStateEnum.BlockInterrupt)
            {
                throw new AsnIsNotInAllowedStateException();
            }

            if (this._additiveData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl)
            {
                this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Confirm);
                ChangeInterceptionState(AsnInterceptionState.ConfirmExternalRequestInterceptionControl);
                await WaitChangedInterceptionState(this._additiveData.InterceptionState);
                return;
            }

            if (this._additiveData.InterceptionState == AsnInterceptionState.Empty)
            {
                this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Release);
                ChangeInterceptionState(AsnInterceptionState.ReleaseControl);
                await WaitChangedInterceptionState(this._additiveData.InterceptionState);
            }
        }

        /// <summary>
        /// Answers a pending external request with Decline; without one it does nothing.
        /// </summary>
        public async Task DeclineExternalRequestInterceptionControl()
        {
            if (!this.IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            if (this._additiveData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl)
            {
                this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Decline);
                ChangeInterceptionState(AsnInterceptionState.DeclineExternalRequestInterceptionControl);
                await WaitChangedInterceptionState(this._additiveData.InterceptionState);
            }
        }

        private void ProcessInterceptionControl()
        {
            // A pending takeover or release older than one minute is abandoned. For example, one
            // changed 65 seconds ago gives 65 s > 60 s, so NoCommand is written and the state
            // returns to Empty.
            if ((this._additiveData.InterceptionState == AsnInterceptionState.InterceptionControl
                || this._additiveData.InterceptionState == AsnInterceptionState.ReleaseControl)
                && (this._additiveData.ChangedInterceptionState.HasValue == true
                && DateTime.Now.Subtract(this._additiveData.ChangedInterceptionState.Value) > TimeSpan.FromMinutes(1)))
            {
                this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                ChangeInterceptionState(AsnInterceptionState.Empty);
            }

            // Work from the unit ends a declined request by clearing the source command register.
            // Any finished exchange then returns to Empty, while own pending requests wait for
            // their answer or timeout.
            if (this._additiveData.SourceControlInfo.State == SourceControlState.Work)
            {
                if (this._additiveData.InterceptionState == AsnInterceptionState.DeclineExternalRequestInterceptionControl)
                {
                    this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                }

                if (this._additiveData.InterceptionState != AsnInterceptionState.Empty
                    && this._additiveData.InterceptionState != AsnInterceptionState.InterceptionControl
                    && this._additiveData.InterceptionState != AsnInterceptionState.ReleaseControl)
                {
                    ChangeInterceptionState(AsnInterceptionState.Empty);
                }
            }
            else if (this._additiveData.SourceControlInfo.State == SourceControlState.Request
                && this.IsAvailableControl()
                && this._additiveData.InterceptionState != AsnInterceptionState.InterceptionControl
                && this._additiveData.InterceptionState != AsnInterceptionState.ConfirmExternalRequestInterceptionControl
                && this._additiveData.InterceptionState != AsnInterceptionState.DeclineExternalRequestInterceptionControl)
            {
                ChangeInterceptionState(AsnInterceptionState.ExternalRequestInterceptionControl);
            }
            else if (this._additiveData.SourceControlInfo.State == SourceControlState.Confirm)
            {
                // Confirm from the unit completes the exchange: the command register is cleared
                // and local state returns to Empty.
                this._transport.WriteRegister((ushort)(this._controlMappingTable.Offset + this._controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                ChangeInterceptionState(AsnInterceptionState.Empty);
            }
        }

        private void ChangeInterceptionState(AsnInterceptionState newState)
        {
            this._additiveData.InterceptionState = newState;
            // Local clock time; the one-minute abandonment check compares against it.
            this._additiveData.ChangedInterceptionState = DateTime.Now;
        }

        private async Task WaitChangedInterceptionState(AsnInterceptionState state)
        {
            // Same ten one-second polls as WaitCommandWrite, but a timeout here does not clear the
            // source command register.
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(1000);
                if (this._additiveData.InterceptionState != state)
                {
                    return;
                }
            }

            throw new TimeoutException();
        }
    }
}
