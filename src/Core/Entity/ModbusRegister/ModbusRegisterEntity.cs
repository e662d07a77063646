/*
 * Polls a Modbus device for groups of named values described in the entity's JSON meta, keeps the
 * latest values per group and publishes them after each poll. Setup takes the block transport and
 * calls UpdateMeta, which registers one register block for each group that is not read as coils.
 * Read then fetches each group, converts raw data into typed values, runs queued commands against
 * the fresh data and emits an update. WriteTag queues a write command and waits for a later Read
 * to execute it, so it depends on Read being called repeatedly. The command list is shared between
 * threads and guarded by a lock.
 */
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Dto;
using Sakura.Core.Entity.Command;
using Sakura.Core.Entity.Simple;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Transport;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Core.Unit.UniversalFilling;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Models;

namespace Sakura.Core.Entity.ModbusRegister
{
    public class ModbusRegisterEntity : BaseEntity, IModbusRegisterEntity<Dictionary<string, object>>, IEntity<Dictionary<string, object>>
    {
        private ModbusRegisterEntityMeta _meta;
        /// <summary>
        /// Maps group name to value name to latest value. Entries start as null until the first
        /// Read fills them.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _modelData;
        private List<EntityCommand> _commands;
        private ModbusBlockTransport _transport;
        private readonly object _commandsLock = new();

        public ModbusRegisterEntity(EntityModel entityModel, IServiceProvider serviceProvider) : base(entityModel, serviceProvider)
        {
            Init(entityModel);
        }

        #region IEntity[Dictionary<string, object>]

        private void Init(EntityModel entityModel)
        {
            EntityModel = entityModel;
            // Meta is parsed here so that it exists before Setup. UpdateMeta parses it again from
            // the model it is given.
            _meta = JsonConvert.DeserializeObject<ModbusRegisterEntityMeta>(entityModel.Meta);
        }

        public void Setup(ITransport transport = null)
        {
            // A transport of another type fails the cast with InvalidCastException, and null
            // throws ArgumentNullException.
            _transport = (ModbusBlockTransport)transport ?? throw new ArgumentNullException(nameof(transport));
            // The list must exist before UpdateMeta, which filters it and appends to it.
            _commands = new List<EntityCommand>();

            UpdateMeta(EntityModel);
        }

        public Dictionary<string, object> Read()
        {
            foreach (KeyValuePair<string, List<ConfigurationAttributeModel>> attribute in _meta.Attributes)
            {
                Dictionary<string, ushort> blockMappingTable = _meta.MappingTable[attribute.Key];
                Dictionary<string, object> values = _modelData[attribute.Key];
                // A group without a "readFunction" key reads as 0 and takes the register-block
                // path.
                _meta.MappingTable[attribute.Key].TryGetValue("readFunction", out ushort readFunction);

                // Value 2 reads coils. Only BitField attributes are read, each as Data.Count coils
                // starting at the group offset.
                if (readFunction == 2)
                {
                    foreach (ConfigurationAttributeModel model in attribute.Value)
                    {
                        if (model.Type != ConfigurationFieldTypeEnum.BitField)
                            continue;

                        bool[] coils = _transport.ReadCoils
                        (
                            _meta.MappingTable[attribute.Key]["offset"],
                            (ushort)model.Data.Count, null
                        );

                        values[model.Name] = ParseCoils(ref coils, model.StorageType);

                        Console.WriteLine();
                    }
                }
                else
                {
                    // Reads the block registered for this group in UpdateMeta. Each value is
                    // converted from the word position given by the group's mapping entry of the
                    // same name.
                    ushort[] data = _transport.ReadBlock(this, attribute.Key);

                    foreach (ConfigurationAttributeModel model in attribute.Value)
                    {
                        values[model.Name] =
                            ModbusRegisterHelper.RegisterToFieldType
                            (
                                ref data,
                                blockMappingTable[model.Name],
                                model.StorageType
                            );
                    }
                }
            }
            // Commands run after the fresh values are stored. Those returning true are dropped,
            // and the rest run again on the next Read. The lock keeps commands added meanwhile
            // from other threads.
            lock (_commandsLock)
            {
                _commands = _commands.Where(u => !u.Execute(_modelData)).ToList();
            }

            // The result carries the live command list next to each group's values.
            Dictionary<string, object> result = GetLastData();
            HubManager.Emit<EntityUpdatedDto>
            (
                new EntityUpdatedDto
                (
                    EntityModel,
                    result,
                    null,
                    _modelData
                )
            );
            return result;
        }

        public void UpdateMeta(EntityModel entityModel)
        {
            // Values and transport blocks are rebuilt from scratch, so values read before the
            // change are dropped.
            _modelData = new Dictionary<string, Dictionary<string, object>>();
            _transport.RemoveBlock(this);

            _meta = JsonConvert.DeserializeObject<ModbusRegisterEntityMeta>(entityModel.Meta);
            foreach (KeyValuePair<string, List<ConfigurationAttributeModel>> pair in _meta.Attributes)
            {
                // Duplicate attribute names in a group make ToDictionary throw ArgumentException.
                Dictionary<string, object> attributes = pair.Value.ToDictionary
                (
                    attribute => attribute.Name,
                    attribute => (object)null
                );
                _meta.MappingTable[pair.Key].TryGetValue("readFunction", out ushort readFunction);

                _modelData.Add(pair.Key, attributes);

                // Coil groups get no block here, because Read fetches them directly. For other
                // groups, 0 or a missing key gives function 0x03, and any other value, 1 or 5
                // alike, gives 0x04.
                if (readFunction == 2)
                {
                }
                else
                {
                    _transport.AppendBlock
                    (
                        this, pair.Key,
                        _meta.MappingTable[pair.Key]["offset"],
                        _meta.MappingTable[pair.Key]["size"], 2,
                        readFunction == 0
                            ? ModbusReadFunction.Function0x03
                            : ModbusReadFunction.Function0x04
                    );
                }
            }
            lock (_commandsLock)
            {
                // Keeps exactly one ProcessTagCommand, built for the new attributes, while other
                // queued commands stay.
                _commands = _commands.Where(u => !(u is ProcessTagCommand)).ToList();
                _commands.Add(new ProcessTagCommand(EntityModel, _meta.Attributes, ServiceProvider));
            }
        }

        public void Cleanup()
        {
            // After this, Setup must run again before Read or GetLastData, as the model data and
            // command list are gone.
            _transport.RemoveBlock(this);

            _transport = null;
            _modelData = null;
            _commands = null;
        }

        public Dictionary<string, object> GetLastData()
        {
            // A group named "commands" would collide with this key and make Add throw
            // ArgumentException.
            var values = new Dictionary<string, object> { { "commands", _commands } };
            foreach (KeyValuePair<string, Dictionary<string, object>> keyValuePair in _modelData)
            {
                values.Add(keyValuePair.Key, keyValuePair.Value);
            }

            return values;
        }

        /// <summary>
        /// The entity has no settings blocks: there is nothing to push or read back.
        /// </summary>
        public Task<bool> UpdateSettings(EntityModel entityModel = null)
        {
            return Task.FromResult(false);
        }

        public Dictionary<string, object> ReadSettings()
        {
            return new Dictionary<string, object>();
        }

        public Task<bool> RunCommand(string commandName, Dictionary<string, object> payload = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This completes only once Read cycles execute the command. If Read stops being called,
        /// the await never ends. A write that fails throws.
        /// </summary>
        public async Task WriteTag(TagModel tag)
        {
            var command = new WriteTagCommand(tag, EntityModel.Meta, _transport);
            lock (_commandsLock)
            {
                _commands.Add(command);
            }
            // WaitCompleted is true only when the command finished with Result set to true.
            if (!await command.WaitCompleted())
            {
                throw new SakuraUnitException();
            }
        }

        #endregion IEntity[Dictionary<string, object>]

        /// <summary>
        /// Coil i sets bit i, so coils [true, false, true] give 5. The value is then narrowed to
        /// the storage type, and any type other than the six integer ones returns null.
        /// </summary>
        private static object ParseCoils(ref bool[] data, ConfigurationFieldTypeEnum storageType)
        {
            ulong value = 0;
            for (int i = 0; i < data.Length; i++)
                if (data[i])
                    value |= 1UL << i;

            // Narrowing truncates: 17 true coils give 0x1FFFF, which UInt2 returns as 65535 and
            // Int2 as -1.
            if (storageType == ConfigurationFieldTypeEnum.UInt2)
                return (ushort)value;
            if (storageType == ConfigurationFieldTypeEnum.UInt4)
                return (uint)value;
            if (storageType == ConfigurationFieldTypeEnum.UInt8)
                return value;
            if (storageType == ConfigurationFieldTypeEnum.Int2)
                return (short)value;
            if (storageType == ConfigurationFieldTypeEnum.Int4)
                return (int)value;
            if (storageType == ConfigurationFieldTypeEnum.Int8)
                return (long)value;

            return null;
        }
    }
}
