/*
 * Polls a Modbus block transport and keeps the decoded values for one entity. Setup registers one
 * transport block per attribute group, gives each group a buffer of nulls, and queues the first
 * commands. Each Read decodes every block into _modelData, runs the queued commands against it and
 * emits an update through HubManager. UpdateSettings, RunCommand and WriteTag add a command under
 * _commandsLock and await its completion; in this class commands are executed from Read. Setup
 * must run before Read and the command methods, and Cleanup unregisters the blocks and clears the
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Entity.Command;
using Sakura.Core.Dto;
using Sakura.Core.Exceptions;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Core.Unit.Common.Transport;

namespace Sakura.Core.Entity.Simple
{
    public class SimpleEntityControl : BaseEntity, IEntity<Dictionary<string, object>>
    {
        #region Данные
        
        private ModbusBlockTransport _transport;
        private ConfigurationSetting _setting;
        private SimpleEntityMeta _meta;
        /// <summary>
        /// Maps group name to attribute name to the last decoded value. The same inner dictionaries
        /// are reused by every Read and are handed out by GetLastData and the emitted DTO.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _modelData;

        /// <summary>
        /// Коллекция команд.
        /// </summary>
        private List<EntityCommand> _commands;

        /// <summary>
        /// Блокировка коллекции команд.
        /// </summary>
        private readonly object _commandsLock = new();
        
        #endregion

        #region Конструктор

        public SimpleEntityControl(EntityModel entityModel, IServiceProvider serviceProvider) : base(entityModel, serviceProvider)
        {
            Init(entityModel);
        }

        #endregion
        
        #region IEntity
        
        /// <summary>
        /// Запустить транспорт в блочном режиме.
        /// </summary>
        public void Setup(ITransport transport = default(ITransport))
        {
            // A null transport gives ArgumentNullException. A transport of another ITransport type
            // fails the cast with InvalidCastException.
            _transport = (ModbusBlockTransport) transport ?? throw new ArgumentNullException(nameof(transport));
            _modelData = new Dictionary<string, Dictionary<string, object>>();
            _commands = new List<EntityCommand>();

            foreach (var pair in _meta.Attributes)
            {
                // Every attribute starts as null until the first Read fills it.
                var blockData = pair.Value
                    .ToDictionary(
                        attribute => attribute.Name,
                        _ => (object) null
                    );
                
                _modelData.Add(pair.Key, blockData);
                
                // The block's start and length come from the "offset" and "size" entries of the
                // group's MappingTable row. A group missing from MappingTable throws
                // KeyNotFoundException.
                _transport.AppendBlock(
                    this, 
                    pair.Key, 
                    _meta.MappingTable[pair.Key]["offset"],
                    _meta.MappingTable[pair.Key]["size"]
                );
            }
            
            // The settings write is queued only when not running as a reserve slave and a setting
            // was configured.
            if (!IsReserveControl && _setting != null)
            {
                _commands.Add(new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider));
            }
            // The tag-processing command is always queued, after any settings command.
            _commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
        }

        /// <summary>
        /// Прочитать данные вычислителя.
        /// </summary>
        public Dictionary<string, object> Read()
        {
            foreach (var pair in _meta.Attributes)
            {
                // This row maps each attribute name to its register offset inside the block; it
                // also holds the "offset" and "size" entries.
                var offsetRegisters = _meta.MappingTable[pair.Key];
                var dataModel = _modelData[pair.Key];
                var registers = _transport.ReadBlock(this, pair.Key);

                foreach (var attribute in pair.Value)
                {
                    // StorageType selects how the registers at the attribute's offset are decoded.
                    dataModel[attribute.Name] = ModbusRegisterHelper.RegisterToFieldType(ref registers, offsetRegisters[attribute.Name], attribute.StorageType);
                }
            }
            
            // Execute returns true when a command is finished; finished commands are dropped and
            // the rest wait for the next Read in their original order. The lock keeps commands
            // added meanwhile from other threads.
            lock (_commandsLock)
            {
                _commands = _commands.Where(u => !u.Execute(_modelData)).ToList();
            }

            // The same dictionary is both emitted and returned. Besides the group buffers, it
            // carries the live command list under "commands".
            var dataToEntityManager = GetLastData();
            HubManager.Emit(new EntityUpdatedDto(EntityModel, dataToEntityManager, default, _modelData ));

            return dataToEntityManager;
        }

        /// <summary>
        /// Обновить настройки.
        /// </summary>
        /// <param name="entityModel">Новая запись.</param>
        /// <returns>Результат выполнения команды.</returns>
        public async Task<bool> UpdateSettings(EntityModel entityModel = null)
        {
            // This check runs before Init, so a new entityModel is not applied when the transport
            // is not in Work state.
            if (_transport.GetState() != TransportState.Work)
            {
                throw new TransportNotValidStateException();
            }
            
            if (entityModel != null)
            {
                // Init swaps EntityModel, _setting and _meta but registers no new transport
                // blocks; UpdateMeta is the method that does that.
                Init(entityModel);
            }

            if (_setting == null)
            {
                // Also reached when the entity model has no Setting, since Init then deserializes
                // "null".
                throw new InvalidOperationException();
            }
            var updateSettingCommand = new UpdateSettingCommand(_setting, _transport, EntityModel, ServiceProvider);
            
            lock (_commandsLock)
            {
                // Any queued settings command is dropped, so only the newest settings write stays
                // pending.
                _commands = _commands.Where(u => u is not UpdateSettingCommand).ToList();
                _commands.Add(updateSettingCommand);
            }

            return await updateSettingCommand.WaitCompleted();
        }

        /// <summary>
        /// Прочитать настройки.
        /// </summary>
        /// <returns>Настройки.</returns>
        public Dictionary<string, object> ReadSettings()
        {
            // Reads straight from the transport by the setting meta, outside the command queue.
            return ReadSettingByMeta(_setting.Meta, _transport);
        }

        /// <summary>
        /// Обновить метаданные. 
        /// </summary>
        /// <param name="entityModel">Новая запись.</param>
        public void UpdateMeta(EntityModel entityModel)
        {
            // Blocks already registered with the transport and the buffers in _modelData stay as
            // they were; a group new to them gets both, as in Setup, and the tag processing is
            // rebuilt.
            _meta = JsonConvert.DeserializeObject<SimpleEntityMeta>(entityModel.Meta);
            // Only groups not yet in _modelData are added; existing buffers and blocks keep their
            // old layout.
            foreach (var pair in _meta.Attributes.Where(u => !_modelData.ContainsKey(u.Key)))
            {
                _modelData.Add(pair.Key, pair.Value.ToDictionary(attribute => attribute.Name, _ => (object) null));
                _transport.AppendBlock(this, pair.Key, _meta.MappingTable[pair.Key]["offset"], _meta.MappingTable[pair.Key]["size"]);
            }
            lock (_commandsLock)
            {
                // The new ProcessTagCommand uses the new attributes but the EntityModel field as
                // it stands, which this method does not reassign.
                _commands = _commands.Where(u => u is not ProcessTagCommand).ToList();
                _commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
            }
        }

        /// <summary>
        /// Очистить все данные внутри сущности для останова.
        ///  </summary>
        public void Cleanup()
        {
            // The blocks are removed while _transport is still set. After Cleanup, Read and
            // GetLastData throw NullReferenceException until Setup runs again.
            _transport.RemoveBlock(this);
            _transport = default;
            _modelData = default;
            _commands = default;
        }

        /// <summary>
        /// Получить последнее значение данных.
        /// </summary>
        /// <returns>Данные.</returns>
        public Dictionary<string, object> GetLastData()
        {
            // A meta group named "commands" would make the Add below throw ArgumentException for a
            // duplicate key.
            var result = new Dictionary<string, object>()
            {
                { "commands", _commands },
            };

            foreach (var pair in _modelData)
            {
                result.Add(pair.Key, pair.Value);
            }
            
            return result;
        }

        /// <summary>
        /// Выполнить команду.
        /// </summary>
        /// <param name="commandName">Имя команды.</param>
        /// <param name="payload">Данные для команды.</param>
        /// <returns>Команда выполнена.</returns>
        public async Task<bool> RunCommand(string commandName, Dictionary<string, object> payload = default)
        {
            // An unknown command name returns false and queues nothing.
            switch (commandName)
            {
                case "ackAlarm": {
                    var command = new AckAlarmCommand(_transport, _meta);
                    lock (_commandsLock)
                    {
                        _commands.Add(command);
                    }
                    return await command.WaitCompleted();
                }

                case "switchChange": {
                    if (payload == null)
                    { 
                        // The payload is required only for switchChange.
                        throw new ArgumentException(nameof(payload));
                    }

                    if (payload.TryGetValue("value", out object value))  
                    {
                        // Convert.ToUInt16 throws OverflowException for values outside 0..65535,
                        // such as 70000, and FormatException for non-numeric strings.
                        var command = new SwitchChangeCommand(_meta, Convert.ToUInt16(value), _transport);
                        lock (_commandsLock)
                        {
                            _commands.Add(command);
                        }
                        return await command.WaitCompleted();
                    }

                    // Reached when the payload has no "value" key.
                    throw new ArgumentException($"{nameof(payload)}.value");
                }

                default: {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Записать тег.
        /// </summary>
        /// <param name="tag">Тег.</param>
        public async Task WriteTag(TagModel tag)
        {
            // The command gets the raw Meta JSON string of the entity model, not the deserialized
            // _meta.
            var command = new WriteTagCommand(tag, EntityModel.Meta, _transport);
            lock (_commandsLock)
            {
                _commands.Add(command);
            }
            // A command that completes with false is raised as SakuraUnitException.
            if (!await command.WaitCompleted())
            {
                throw new SakuraUnitException();
            }
        }
        
        #endregion


        #region Private Methods
        
        private void Init(EntityModel entityModel)
        {
            EntityModel = entityModel;
            // A null Setting is replaced by "null", which deserializes to a null _setting, meaning
            // no settings are configured.
            _setting = JsonConvert.DeserializeObject<ConfigurationSetting>(EntityModel.Setting ?? "null");
            _meta = JsonConvert.DeserializeObject<SimpleEntityMeta>(EntityModel.Meta);
        }

        #endregion
    }
}
