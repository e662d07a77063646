/*
 * Drives one filling unit over a Modbus block transport. Setup registers four read blocks and
 * queues the standing commands, and each later Read call is one polling cycle. A cycle writes a
 * heartbeat counter, reads and parses the blocks, and publishes an update. It then advances the
 * control-handover and archive-sync state machines, runs the queued commands, and reacts to unit
 * state changes. The public control calls write into the control block chosen in Init and then
 * poll _asnData, which only Read refreshes, so they can only finish while Read keeps being called.
 * The command list is shared between Read and those callers and is always swapped or extended
 * under _commandsLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Dto;
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Asn.MappingTable;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Command;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Operation.Dto;
using AsnState = Sakura.Core.Entity.Asn.Enums.AsnState;

namespace Sakura.Core.Entity.Asn
{
    public class AsnEntity : BaseEntity, IAsnEntity<AsnDataModel>
    {
        /// <summary>
        /// Latest parsed snapshot, plus the pending command list and the local handover state.
        /// Setup replaces it, and every ReadData overwrites its Info, AdditionalInfo, OperationInfo
        /// and SourceControlInfo.
        /// </summary>
        private AsnDataModel _asnData;
        private ConfigurationSetting _setting;
        private AsnEntityMeta _meta;
        private ModbusBlockTransport _transport;
        /// <summary>
        /// Heartbeat value written at the start of each Read. As a ushort it wraps from 65535 to 0
        /// in the default unchecked context, and Setup restarts it at 0.
        /// </summary>
        private ushort _cycleCounter;
        /// <summary>
        /// State seen on the previous Read. It is null before the first Read, so the first cycle
        /// always logs a state-change event.
        /// </summary>
        private AsnState? _prevState;
        /// <summary>
        /// Holds the masked filling bit from the last Read made without control, so its value is 0
        /// or 64, not 0 or 1.
        /// </summary>
        private int _prevWasFilling = 0;
        private AsnControlMappingTable _controlMappingTable;
        /// <summary>
        /// Once true, ProcessOperation returns at once; only Setup sets it back to false.
        /// </summary>
        private bool _isSyncCompleted;
        /// <summary>
        /// Null means no archive operation has been requested yet; otherwise it is the number
        /// written to the unit and expected back on the next read.
        /// </summary>
        private uint? _requestOperationNumber;
        /// <summary>
        /// Counts mismatched archive reads for the current requested number; it is reset whenever
        /// the number advances.
        /// </summary>
        private ushort _currentCountAttemptsToReadOperation;
        private readonly object _commandsLock = new();
        /// <summary>
        /// Upper bound on how far back archive sync reaches from the unit's last operation number.
        /// </summary>
        private readonly uint _operationBufferSize = 10000;



        public AsnEntity(EntityModel entityModel, IServiceProvider serviceProvider) : base(entityModel, serviceProvider)
        {
            // Init runs first so settings, meta and the control block are ready; the data model
            // stays empty until Setup and Read fill it.
            Init(entityModel);
            _asnData = new AsnDataModel();
        }

        private void Init(EntityModel entityModel)
        {
            EntityModel = entityModel;
            // Settings and meta are JSON strings on the entity model; malformed JSON makes
            // JsonConvert throw here and so fails construction or UpdateSettings.
            _setting = JsonConvert.DeserializeObject<ConfigurationSetting>(entityModel.Setting);
            _meta = JsonConvert.DeserializeObject<AsnEntityMeta>(entityModel.Meta);
            // Main and reserve instances write to different control blocks of the same map. Every
            // control write below uses this table's Offset plus a field offset.
            _controlMappingTable = IsReserveControl ? _meta.MappingTable.ReserveControl : _meta.MappingTable.Control;
        }

        public bool IsNotFilling()
        {
            // True when the state is Disabled, Stop, EmBlock, EmBlockCanReset or ServiceMode; the
            // negated conjunction is the same as "state is one of the first four", and any other
            // state counts as filling.
            return !(_asnData.Info.State != AsnState.Disabled 
                     && _asnData.Info.State != AsnState.Stop 
                     && _asnData.Info.State != AsnState.EmBlock 
                     && _asnData.Info.State != AsnState.EmBlockCanReset
                    ) || _asnData.Info.State == AsnState.ServiceMode;
        }

        /// <summary>
        /// Проверка возможности управления из САКУРЫ
        /// </summary>
        /// <returns>
        /// True - доступно
        /// False - только для чтения
        /// </returns>
        private bool IsAvailableControl()
        {
            // The reserve instance has control when the unit reports an External source; the main
            // instance has it when the source is Sakura.
            return IsReserveControl ? _asnData.Info.Source == SourceControl.External : _asnData.Info.Source == SourceControl.Sakura;
        }

        public AsnDataModel GetLastData()
        {
            return _asnData;
        }

        public void Setup(ITransport transport)
        {
            // A transport of any other type makes this cast throw InvalidCastException.
            _transport = (ModbusBlockTransport)transport;
            _cycleCounter = 0;
            _asnData = new AsnDataModel();
            // Resetting the flag lets ProcessOperation check the archive again after each Setup.
            _isSyncCompleted = false;
            _prevWasFilling = 0;

            // Only the main instance queues a settings push; the reserve instance only gets the
            // tag command.
            if (!IsReserveControl)
            {
                _asnData.Commands.Add(new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider));
            }

            _asnData.Commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));

            // The block names registered here are the keys ReadData reads back by, so both places
            // must use the same strings.
            _transport.AppendBlock(this, "Info", _meta.MappingTable.Info.Offset, _meta.MappingTable.Info.Size);
            _transport.AppendBlock(this, "AdditionalInfo", _meta.MappingTable.AdditionalInfo.Offset, _meta.MappingTable.AdditionalInfo.Size);
            _transport.AppendBlock(this, "OperationInfo", _meta.MappingTable.OperationInfo.Offset, _meta.MappingTable.OperationInfo.Size);
            _transport.AppendBlock(this, "SourceControlInfo", _meta.MappingTable.SourceControlInfo.Offset, _meta.MappingTable.SourceControlInfo.Size);
        }

        public AsnDataModel Read()
        {
            // Written before reading, so the unit sees a new counter value on every cycle.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.CycleCount), ++_cycleCounter);

            var recordBuffer = ReadData();
            
            // Built once per cycle and handed to every queued command's Execute.
            var dictData = GetDictionaryData();

            HubManager.Emit(new EntityUpdatedDto(EntityModel, _asnData, recordBuffer, dictData));

            // Handover bookkeeping runs on the SourceControlInfo just parsed, before the commands
            // and state handling.
            ProcessInterceptionControl();

            if (!IsReserveControl)
            {
                // Опрашиваем АСУН для очередной синхронизации данных
                ProcessOperation();
            }

            // Commands whose Execute returns true are dropped, and the rest are retried on the
            // next poll. WaitCompleted callers therefore depend on Read being called. The lock
            // keeps commands added meanwhile from other threads.
            lock (_commandsLock)
            {
                _asnData.Commands = _asnData.Commands.Where(u => !u.Execute(dictData)).ToList();
            }

            // With control, ProcessState reacts to state changes and may write commands. Without
            // it the instance only observes, and it detects the end of filling from a status bit.
            if (IsAvailableControl())
            {
                ProcessState();
            }
            else
            {
                // Bit 6 (mask 0x40) of CurrentState is taken as the filling flag. For example,
                // CurrentState 0x47 gives 64 and 0x07 gives 0.
                int isFilling = _asnData.Info.CurrentState & 0b0100_0000;
                if (_prevWasFilling != 0 && isFilling == 0) // 1 -> 0 переход
                {
                    var operationData = (BaseFillingModel)_asnData.OperationInfo.Clone();
                    HubManager.Emit(new AsnEndFillingDto((AsnModel)EntityModel, operationData));
                }
                _prevWasFilling = isFilling;
            }
            
            // State events are logged whether or not this instance has control.
            var state = _asnData.Info.State;
            if (state != _prevState)
            {
                EventManager.Add(EventAction.AsnChangeState, new { AsnName = EntityModel.Name, State = _asnData.Info.State }, null, EntityModel.Id);
                // The error code is logged on entering EmBlock, or on entering Interrupt unless
                // the previous state was EmBlockCanReset. For example, EmBlockCanReset → Interrupt
                // logs only the state change.
                if (_asnData.Info.State is AsnState.EmBlock
                    || (_asnData.Info.State is AsnState.Interrupt && _prevState is not AsnState.EmBlockCanReset))
                {
                    // A code missing from the meta leaves errorString null, and the event is still
                    // added.
                    _meta.ErrorCodes.TryGetValue(_asnData.Info.ErrorCode, out string errorString);
                    EventManager.Add(EventAction.AsnChangeErrorCode, new { AsnName = EntityModel.Name, ErrorCode = _asnData.Info.ErrorCode, ErrorString = errorString }, null, EntityModel.Id);
                }
            }
            // Updated only after ProcessState has compared against it. Moving this earlier would
            // make ProcessState never see a change.
            _prevState = _asnData.Info.State;
            return _asnData;
        }

        public void Cleanup()
        {
            // After this, Read and the control calls need a new Setup, because _transport is null.
            _transport.RemoveBlock(this);
            _transport = null;
        }

        public async Task<bool> UpdateSettings(EntityModel entityModel)
        {
            // Settings can only be pushed while the transport is working; otherwise nothing is
            // queued.
            if (_transport.GetState() != TransportState.Work)
            {
                throw new TransportNotValidStateException();
            }

            if (entityModel is not null)
            {
                // Passing null keeps the current entity model, settings, meta and control block.
                Init(entityModel);
            }
            UpdateSettingCommand command = new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider);
            lock (_commandsLock)
            {
                // Any pending settings command is removed first, so only this newest push stays
                // queued.
                _asnData.Commands = _asnData.Commands.Where(u => u is not UpdateSettingCommand).ToList();
                _asnData.Commands.Add(command);
            }

            // The result comes from WaitCompleted on a command that only Read executes.
            return await command.WaitCompleted();
        }

        public Dictionary<string, object> ReadSettings()
        {
            // Uses the setting meta from the last Init, so call it after UpdateSettings to read
            // against new settings.
            return ReadSettingByMeta(_setting.Meta, _transport);
        }

        public void UpdateMeta(EntityModel entityModel)
        {
            // Only the meta and the tag command are refreshed. EntityModel, _setting and
            // _controlMappingTable stay as the last Init left them, and the new tag command gets
            // the current EntityModel with the new attributes.
            _meta = JsonConvert.DeserializeObject<AsnEntityMeta>(entityModel.Meta);
            lock (_commandsLock)
            {
                _asnData.Commands = _asnData.Commands.Where(u => u is not ProcessTagCommand).ToList();
                _asnData.Commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
            }
        }

        private void ProcessState()
        {
            // Acts only on the cycle where the state changes, so each write below happens once per
            // entry into a state.
            if (_prevState == _asnData.Info.State) return;

            switch (_asnData.Info.State)
            {
                case AsnState.Disabled:
                {
                    // Disabled and Finish zero the control block so that no earlier command stays
                    // in it.
                    ClearCommands();
                    break;
                }
                case AsnState.FinishWaitConfirm:
                {
                    // Emits the end-of-filling data first, then writes Confirm, which acknowledges
                    // the finish to the unit.
                    var operationData = (BaseFillingModel)_asnData.OperationInfo.Clone();
                    HubManager.Emit(new AsnEndFillingDto((AsnModel)EntityModel, operationData));

                    _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.Confirm);
                    break;
                }
                case AsnState.Finish:
                {
                    ClearCommands();
                    break;
                }
                case AsnState.WillContinue:
                {
                    // The unit asks to continue, and this instance answers Resume by itself
                    // because it holds control.
                    AutoContinue();
                    break;
                }
            }
            
        }
        
        private ushort[] ReadData()
        {
            var infoBuffer = _transport.ReadBlock(this, "Info");
            _asnData.Info = _meta.MappingTable.Info.Parse(infoBuffer);
            
            var additionalBuffer = _transport.ReadBlock(this, "AdditionalInfo");
            _asnData.AdditionalInfo = _meta.MappingTable.AdditionalInfo.Parse(additionalBuffer);
            
            var operationBuffer = _transport.ReadBlock(this, "OperationInfo");
            _asnData.OperationInfo = _meta.MappingTable.OperationInfo.Parse(operationBuffer, _meta);

            var sourceBuffer = _transport.ReadBlock(this, "SourceControlInfo");
            _asnData.SourceControlInfo = _meta.MappingTable.SourceControlInfo.Parse(sourceBuffer);
            
            // The record buffer joins the Info, AdditionalInfo and OperationInfo registers in that
            // order; SourceControlInfo is parsed but not included.
            return infoBuffer.Concat(additionalBuffer).Concat(operationBuffer).ToArray();
        }
        
        private Dictionary<string, Dictionary<string, object>> GetDictionaryData()
        {
            // Keys are camel-cased at both levels; for example, Info.ErrorCode ends up under
            // ["info"]["errorCode"].
            return new Dictionary<string, Dictionary<string, object>>()
            {
                { "info", TransformObjectToDictionary(_asnData.Info) },
                { "additionalInfo", TransformObjectToDictionary(_asnData.AdditionalInfo) }
            };
        }

        /// <summary>
        /// Преобразовывает свойства объекта во вложенный словарь, который содержит названия и значения свойств самого объекта
        /// Применяется для замены значений в arg
        /// </summary>
        /// <param name="data">Объект для преобразования</param>
        /// <returns>Вложенный словарь</returns>
        private static Dictionary<string, object> TransformObjectToDictionary(object data)
        {
            var type = data.GetType();
            // Reads every public property through reflection on each call and lowers only the
            // first letter, so LastOperationNumber becomes lastOperationNumber.
            return type.GetProperties().ToDictionary(
                (property) => $"{Char.ToLower(property.Name[0])}{property.Name.Substring(1)}",
                (property) => property.GetValue(data));
        }
        
        public async Task Start(FillingTask fillingTask)
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            if (fillingTask.Algorithm is null)
            {
                throw new ArgumentNullException();
            }
            
            // The algorithm is sent as its index in the meta list, found by Label; for example, a
            // match at position 2 writes 2. No match gives -1 and throws below.
            int algorithm = _meta.Algorithms.FindIndex(u => u.Label == fillingTask.Algorithm);
            
            if (algorithm < 0)
            {
                throw new ArgumentException($"Algorithm");
            }
            
            // A missing dose counts as 0 here, as it is sent.
            if (fillingTask.Dose.GetValueOrDefault() <= 0 && (fillingTask.TypeOfOperation & TypeOfOperation.ByDose) != 0)
            {
                throw new ArgumentException($"volume must be > 0");
            }
            
            // Additive needs a positive dose or a positive concentration; either one alone passes.
            if (fillingTask.AdditiveDose.GetValueOrDefault() <= 0 && fillingTask.AdditiveConcentration.GetValueOrDefault() <= 0 && (fillingTask.TypeOfOperation & TypeOfOperation.Additive) != 0)
            {
                throw new ArgumentException($"additive volume must be > 0");
            }

            // Values for flags that are not set are forced to 0, so the unit receives zeros
            // instead of leftover inputs.
            var dose = (fillingTask.TypeOfOperation & TypeOfOperation.ByDose) == 0 ? 0f : fillingTask.Dose.GetValueOrDefault();
            var additiveDose = (fillingTask.TypeOfOperation & TypeOfOperation.Additive) == 0 ? 0f : fillingTask.AdditiveDose.GetValueOrDefault();
            var additiveConcentration = (fillingTask.TypeOfOperation & TypeOfOperation.Additive) == 0 ? 0f : fillingTask.AdditiveConcentration.GetValueOrDefault();
            
            // Each float is split into Modbus registers by the helper, and the first two registers
            // of each are used below.
            var doseBuffer = ModbusRegisterHelper.GetRegistersFrom(dose);
            var additiveDoseBuffer = ModbusRegisterHelper.GetRegistersFrom(additiveDose);
            var additiveConcentrationBuffer = ModbusRegisterHelper.GetRegistersFrom(additiveConcentration);
            
            // One write fills six consecutive registers from the Command field: command code,
            // algorithm index, two dose registers and two additive-dose registers. The unit's
            // layout after Command must follow this order.
            _transport.WriteRegisters((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), new ushort[]
            {
                GetCommandByTypeOfOperation(fillingTask.TypeOfOperation),
                (ushort)algorithm,
                doseBuffer[0],
                doseBuffer[1],
                additiveDoseBuffer[0],
                additiveDoseBuffer[1],
            });

            // The state is captured after the write; any change seen during the wait counts as
            // acceptance, whatever the new state is.
            await WaitCommandWrite(_asnData.Info.State);
        }

        private ushort GetCommandByTypeOfOperation(TypeOfOperation type)
        {
            // Upper is tested before Lower, so it wins when both are set. Lower|Additive gives
            // StartLowerAdditive, and neither flag gives plain Start even with Additive.
            if ((type & TypeOfOperation.Upper) != 0)
            {
                return (ushort)((type & TypeOfOperation.Additive) != 0 ? AsnCommand.StartUpperAdditive : AsnCommand.StartUpper);
            } else if ((type & TypeOfOperation.Lower) != 0)
            {
                return (ushort)((type & TypeOfOperation.Additive) != 0 ? AsnCommand.StartLowerAdditive : AsnCommand.StartLower);
            }

            return (ushort)AsnCommand.Start;
        }

        public async Task Stop()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            // Stop, Pause, Continue and ClearError all follow the same pattern: check control,
            // write one command code, then wait for a state change.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.Stop);
            
            await WaitCommandWrite(_asnData.Info.State);
        }

        public async Task Pause()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.Pause);
            
            await WaitCommandWrite(_asnData.Info.State);
        }

        public async Task Continue()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.Resume);
            
            await WaitCommandWrite(_asnData.Info.State);
        }

        public async Task ClearError()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.ResetError);
            
            await WaitCommandWrite(_asnData.Info.State);
        }

        private void AutoContinue()
        {
            // Does not wait, because it runs inside Read, and a wait would need Read to advance.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)AsnCommand.Resume);
        }

        private void ClearCommands()
        {
            // One zero for each register of the control block, so the write covers Size registers
            // starting at Offset.
            ushort[] emptyBuffer = new ushort[_controlMappingTable.Size];
            for (int i = 0; i < emptyBuffer.Length; i++)
            {
                emptyBuffer[i] = 0;
            }
            _transport.WriteRegisters(_controlMappingTable.Offset, emptyBuffer);
        }

        public Task<bool> RunCommand(string commandName, Dictionary<string, object> payload = null)
        {
            // Named commands are not handled by this entity; every call throws.
            throw new NotSupportedException();
        }

        public async Task WriteTag(TagModel tag)
        {
            // manualControl skips the queue and is written at once. Convert.ToUInt16 throws for
            // values that are not numeric or are out of the 0–65535 range.
            if (tag.Name == "manualControl")
            {
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.ManualControl), Convert.ToUInt16(tag.Value));
                return;
            }

            var command = new WriteTagCommand(tag, EntityModel.Meta, _transport);
            lock (_commandsLock)
            {
                _asnData.Commands.Add(command);
            }
            // Waits for a later Read to execute the queued write; a false result is raised as a
            // unit exception.
            if (!await command.WaitCompleted())
            {
                throw new SakuraUnitException();
            }
        }

        private async Task WaitCommandWrite(AsnState state)
        {
            int timeout = 10; // Таймаут 10 секунд
            // Checks ten times, one second apart, so the wait is about 10 s after the write.
            for (int i = 0; i < timeout; i++)
            {
                await Task.Delay(1000);
                if (_asnData.Info.State != state) // Команда выполнена если состояние изменилось за таймаут
                {
                    return;
                }
            }
            
            ClearCommands(); // Обнуление управляющего блока который не смог обработать АСУН
            throw new TimeoutException();
        }
        
        #region Захват/Освобождение управления АСУН
        
        public async Task InterceptionControl()
        {
            // Only one handover exchange may run at a time; any pending local handover state
            // rejects a new request.
            if (_asnData.InterceptionState != AsnInterceptionState.Empty)
            {
                throw new AsnPerformsAnotherOperationException();
            }

            if (IsAvailableControl() || _asnData.InterceptionState == AsnInterceptionState.InterceptionControl)
            {
                return;
            }

            // Control can only be taken while the unit is idle or blocked; a running unit is
            // refused.
            if (_asnData.Info.State != AsnState.Disabled && _asnData.Info.State != AsnState.Stop 
                                                 && _asnData.Info.State != AsnState.EmBlock 
                                                 && _asnData.Info.State != AsnState.EmBlockCanReset)
            {
                throw new AsnIsNotInAllowedStateException();
            }

            // The wait ends when ProcessInterceptionControl moves InterceptionState away, for
            // example to Empty when the unit reports Confirm. On a timeout the Require command
            // stays written until the one-minute reset clears it.
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Require);
            ChangeInterceptionState(AsnInterceptionState.InterceptionControl);
            await WaitChangedInterceptionState(_asnData.InterceptionState);
        }

        public async Task ReleaseControl()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            if (_asnData.Info.State != AsnState.Disabled && _asnData.Info.State != AsnState.Stop 
                                                 && _asnData.Info.State != AsnState.EmBlock 
                                                 && _asnData.Info.State != AsnState.EmBlockCanReset)
            {
                throw new AsnIsNotInAllowedStateException();
            }

            // In any other handover state the method returns without writing anything.
            if (_asnData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl) // Локальная конфирмация запроса извне
            {
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Confirm);
                ChangeInterceptionState(AsnInterceptionState.ConfirmExternalRequestInterceptionControl);
                await WaitChangedInterceptionState(_asnData.InterceptionState);
            } else if (_asnData.InterceptionState == AsnInterceptionState.Empty) // Освобождение управления
            {
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Release);
                ChangeInterceptionState(AsnInterceptionState.ReleaseControl);
                await WaitChangedInterceptionState(_asnData.InterceptionState);
            }
        }

        public async Task DeclineExternalRequestInterceptionControl()
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }

            // A no-op unless an external request is pending.
            if (_asnData.InterceptionState == AsnInterceptionState.ExternalRequestInterceptionControl)
            {
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.Decline);
                ChangeInterceptionState(AsnInterceptionState.DeclineExternalRequestInterceptionControl);
                await WaitChangedInterceptionState(_asnData.InterceptionState);
            }
        }

        private void ProcessInterceptionControl()
        {
            // ChangedInterceptionState is set by every ChangeInterceptionState call, so the minute
            // counts from the last local transition.
            if (_asnData.InterceptionState is
                    AsnInterceptionState.InterceptionControl or AsnInterceptionState.ReleaseControl
                && _asnData.ChangedInterceptionState.HasValue
                && DateTime.Now.Subtract(_asnData.ChangedInterceptionState.Value) > TimeSpan.FromMinutes(1))
            {
                // Если прошла 1 минута с момента последнего запроса и состояние не изменилось, то сбрасываем его
                // Защита от случая, когда интерфейс перешел в состояние запроса управления, но команда не дошла до
                // локального АСУН
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                ChangeInterceptionState(AsnInterceptionState.Empty);
            }
            
            // Если локальный АСУН перешел в состояние статуса, то сбрасываем команду подтверждения/отклонения запроса на захват управления
            if (_asnData.SourceControlInfo.State == SourceControlState.Work) 
            {
                if (_asnData.InterceptionState == AsnInterceptionState.DeclineExternalRequestInterceptionControl)
                {
                    _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                }
                // The instance's own pending Require or Release states are kept here; they end
                // through the Confirm branch or the one-minute reset.
                if (_asnData.InterceptionState is not AsnInterceptionState.Empty
                    and not AsnInterceptionState.InterceptionControl
                    and not AsnInterceptionState.ReleaseControl)
                {
                    ChangeInterceptionState(AsnInterceptionState.Empty);
                }
            }
            else if (_asnData.SourceControlInfo.State == SourceControlState.Request
                     && IsAvailableControl()
                     && _asnData.InterceptionState is not AsnInterceptionState.InterceptionControl 
                         and not AsnInterceptionState.ConfirmExternalRequestInterceptionControl 
                         and not AsnInterceptionState.DeclineExternalRequestInterceptionControl)
            {
                // Flags an external request while this instance holds control. It is set again,
                // with a new timestamp, on each cycle the unit reports Request.
                ChangeInterceptionState(AsnInterceptionState.ExternalRequestInterceptionControl);
            }
            // Если локальный АСУН конфирмировал запрос удаления, то локальный сбрасывает команду запроса удаления
            else if (_asnData.SourceControlInfo.State == SourceControlState.Confirm)
            {
                // The unit has confirmed, so the command register is cleared and the local
                // exchange ends.
                _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.SourceCommand), (ushort)SourceControlCommand.NoCommand);
                ChangeInterceptionState(AsnInterceptionState.Empty);
            }
        }
        
        private void ChangeInterceptionState(AsnInterceptionState newState)
        {
            _asnData.InterceptionState = newState;
            // Local wall-clock time, compared with DateTime.Now by the one-minute reset.
            _asnData.ChangedInterceptionState = DateTime.Now;
        }

        private async Task WaitChangedInterceptionState(AsnInterceptionState state)
        {
            // Unlike WaitCommandWrite, a timeout here writes nothing back; cleanup is left to
            // ProcessInterceptionControl.
            const int timeout = 10; // Таймаут 10 секунд
            for (int i = 0; i < timeout; i++)
            {
                await Task.Delay(1000);
                if (_asnData.InterceptionState != state)
                {
                    return;
                }
            }
            
            throw new TimeoutException();
        }
        
        #endregion
        
        #region Сбор операций в "чёрный ящик"

        private void ProcessOperation()
        {
            if (_isSyncCompleted) // Если проверка синхронизации завершена, то метод больше не выполняется
            {
                return;
            }
            
            if (_requestOperationNumber.HasValue) // Если выполняется запрос конкретной операции
            {
                // Читаем операцию из АСУН
                var operation = ReadOperation();
                if (operation.NumberOperation == _requestOperationNumber) // Если операция корректно синхронизирована
                {
                    // Выполняем действия для сохранения операции
                    HubManager.Emit(new AsnSyncFillingDto((AsnModel)EntityModel, operation, _asnData.Info.LastOperationNumber));
                    
                    // Переходим к следующей операции для синхронизации
                    _requestOperationNumber = _requestOperationNumber + 1;

                    _currentCountAttemptsToReadOperation = 0;
                    
                    ((AsnModel)EntityModel).LastExternalNumberOperation = operation.NumberOperation;
                }
                else // Если операция не синхронизирована, то записанный в АСУН номер операции не актуален
                {
                    // The counter is tested before it is incremented, so a number is given up on
                    // its fifth mismatched read: 0→1, 1→2, 2→3, 3→4, and then 4 > 3 skips.
                    if (_currentCountAttemptsToReadOperation > 3) // Если количество попыток превысило 3, то переходим к следующей операции - защита от "залипания" синхронизации
                    {
                        _requestOperationNumber = _requestOperationNumber + 1;
                        _currentCountAttemptsToReadOperation = 0;
                    }
                    else // В противном случае инкрементим количество попыток чтения данных
                    {
                        _currentCountAttemptsToReadOperation++;
                    }
                }

                // Если следующий номер синхронизации будет больше, чем последний назначенный в АСУН
                if (_requestOperationNumber > _asnData.Info.LastOperationNumber)
                {
                    // То синхронизация завершена
                    _isSyncCompleted = true;
                }
                else // Иначе запрашиваем следующую операцию
                {
                    // Only the request is written now; its answer is read on the next Read.
                    RequestAnOperationByNumber(_requestOperationNumber.Value);
                }
            }
            else // Если запрос конкретной операции ещё не выполнялся
            {
                var lastNumber = ((AsnModel)EntityModel).LastExternalNumberOperation;
                if (_asnData.Info.LastOperationNumber > lastNumber) // Если последняя синхронизированная операции меньше последний назначенной АСУН
                {
                    // Example with a window of 10000: a last number of 25000 and a synced number
                    // of 12000 start at 15000, because 15000 > 12000. With a synced number of
                    // 20000 the check fails, and the sync starts at 20001.
                    if (_asnData.Info.LastOperationNumber > _operationBufferSize // Если номер последней операции больше чем размер кэша на АСУН
                             && _asnData.Info.LastOperationNumber - _operationBufferSize > lastNumber // И номер последней операции минус размер кэша на АСУН больше, чем номер последней синхронизированной операции
                             )
                    {
                        _requestOperationNumber = _asnData.Info.LastOperationNumber - _operationBufferSize; // То начинаем работу от начала кэша на АСУН
                    }
                    else
                    {
                        _requestOperationNumber = lastNumber + 1; // В противном случае начинаем работу от последней синхронизированной операции
                    }
                    
                    RequestAnOperationByNumber(_requestOperationNumber.Value); // Запрашиваем операцию
                }
                else
                {
                    _isSyncCompleted = true; // Если проверять нечего, то проверка синхронизации завершена
                }
            }
        }

        /// <summary>
        /// Метод для записи запроса на операцию в АСУН
        /// </summary>
        /// <param name="numberOfOperation">Номер требуемой операции для чтения</param>
        private void RequestAnOperationByNumber(uint numberOfOperation)
        {
            // Sends the 32-bit number to the request field of the ArchiveControl block, without
            // waiting for any reply.
            _transport.WriteRegisters((ushort)(_meta.MappingTable.ArchiveControl.Offset + _meta.MappingTable.ArchiveControl.RequestOperation), BitConverter.GetBytes(numberOfOperation));
        }

        /// <summary>
        /// Метод для чтения параметров операции согласно карте памяти тэгов архива
        /// </summary>
        /// <returns>Объект операции</returns>
        private BaseFillingModel ReadOperation()
        {
            // Read straight from the archive block at its offset and size, not through a
            // registered block, on each sync cycle.
            var operationArchiveBuffer = _transport.ReadRegisters(_meta.MappingTable.ArchiveOperationInfo.Offset, _meta.MappingTable.ArchiveOperationInfo.Size);
            return _meta.MappingTable.ArchiveOperationInfo.Parse(operationArchiveBuffer, _meta);
        }
        
        #endregion

        /// <summary>
        /// режим сервисного обслуживания
        /// </summary>
        public bool ToggleServiceMode(bool? on = null)
        {
            if (!IsAvailableControl())
            {
                throw new AsnIsUnderExternalControlException();
            }
            
            var command = AsnCommand.TransferToServiceMode;
            // With null it toggles. True while already in service mode throws, false while not in
            // service mode throws, and true while not in service mode enters it.
            if (_asnData.Info.State == AsnState.ServiceMode)
            {
                if (on == true)
                {
                    throw new AsnIsNotInAllowedStateException();
                }
                command = AsnCommand.TransferFromServiceMode;
            } else if (on == false)
            {
                throw new AsnIsNotInAllowedStateException();
            }
            
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.ManualControl), 0); // сначала всегда будем переводить в ручное управление и уже в нем делать переход
            _transport.WriteRegister((ushort)(_controlMappingTable.Offset + _controlMappingTable.Command), (ushort)command);

            // Returns true when entering service mode; it does not wait for the unit to change
            // state.
            return command == AsnCommand.TransferToServiceMode;
        }
    }
}
