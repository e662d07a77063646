/*
 * Writes a settings configuration into a Modbus device and confirms it through a hash register,
 * spreading the work over several Execute calls. On the first call, ParseSetting encodes every
 * non-system block into register bytes and derives an expected CRC-based hash. If the device's
 * hash register already holds that value, the command completes at once without writing. Otherwise
 * it writes all blocks and then the trigger register, and later calls poll the hash register until
 * it matches or Counter reaches Timeout. Every completion records an EntitySyncSettings event with
 * the per-block, expected and received hashes; the trigger is reset to 0 only on the path that
 * wrote.
 */
using Modbus.Utility;
using Newtonsoft.Json;
using Sakura.Core.Entity.Simple;
using Sakura.Core.Unit.Common.Transport.Modbus;
using Sakura.Modules.Configuration.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;


namespace Sakura.Core.Entity.Command;

/// <summary>
/// Команда, представляющая операцию обновления настроек.
/// </summary>
public class UpdateSettingCommand : EntityCommand
{
    /// <inheritdoc />
    public override string CommandName { get; protected set; } = "UpdateSettingCommand";

    /// <summary>
    /// Counted in Execute calls, not time. The write happens on call 1, calls 2 to 10 read the
    /// hash, and call 10 completes whatever it reads.
    /// </summary>
    private const ulong Timeout = 10UL;

    /// <summary>
    /// Stays true while the first call has not finished. If ParseSetting or the initial read
    /// throws, the next call parses and reads again.
    /// </summary>
    private bool _isFirstCycle;
    private ushort _expectedHash;

    private readonly ConfigurationSetting _configurationSetting;
    private readonly IModbusTransport _modbusTransport;
    private readonly IServiceProvider _serviceProvider;
    private readonly EntityModel _entity;

    private ushort _triggerOffset;
    /// <summary>
    /// Set by ParseSetting. When true, the trigger register receives the expected hash instead of
    /// 1.
    /// </summary>
    private bool _isTriggerHash;
    private ushort _hashOffset;
    /// <summary>
    /// Each entry is one write: the starting register and the encoded bytes for it.
    /// </summary>
    private List<(ushort OffsetRegister, byte[] Data)> _blocks;
    private IEnumerable<ushort> _hashByBlocks;
    private ushort _hashFromController;

    /// <summary>
    /// Конструктор команды обновления настроек.
    /// </summary>
    /// <param name="configurationSetting">Конфигурация настроек.</param>
    /// <param name="modbusTransport">Транспорт для взаимодействия с устройством Modbus.</param>
    /// <param name="entity">Модель объекта.</param>
    /// <param name="serviceProvider">Провайдер служб.</param>
    public UpdateSettingCommand(
        ConfigurationSetting configurationSetting,
        IModbusTransport modbusTransport,
        EntityModel entity,
        IServiceProvider serviceProvider)
    {
        _configurationSetting = configurationSetting;
        _modbusTransport = modbusTransport;
        _serviceProvider = serviceProvider;
        _entity = entity;
        _isFirstCycle = true;
    }

    /// <inheritdoc />
    public override bool Execute(Dictionary<string, Dictionary<string, object>> data)
    {
        if (Completed.HasValue)
        {
            return true;
        }

        Counter++;

        if (_isFirstCycle)
        {
            ParseSetting();
            _hashFromController = _modbusTransport.ReadRegister(_hashOffset);
        }

        // Already in sync, so the command completes with a positive result, and neither the blocks
        // nor the trigger are written.
        if (_isFirstCycle && _hashFromController == _expectedHash)
        {
            OnCompletedExecute();
            _isFirstCycle = false;

            return true;
        }

        if (_isFirstCycle)
        {
            foreach (var (registerOffset, bytes) in _blocks)
            {
                _modbusTransport.WriteRegisters(registerOffset, bytes);
            }

            // The trigger is written after all block writes, so it reaches the device only once
            // every block has been sent.
            _modbusTransport.WriteRegister(_triggerOffset, _isTriggerHash ? _expectedHash : (ushort)1);

            _isFirstCycle = false;

            return false;
        }

        // Later cycles poll the hash register until it matches or Counter reaches Timeout. Either
        // way the trigger is reset to 0, and Result is false when the hash still differs.
        _hashFromController = _modbusTransport.ReadRegister(_hashOffset);
        if (_hashFromController != _expectedHash && Counter < Timeout)
        {
            return false;
        }

        _modbusTransport.WriteRegister(_triggerOffset, 0);
        OnCompletedExecute(_hashFromController == _expectedHash);
        
        return true;
    }
    
    /// <summary>
    /// Used on both completion paths; the event is logged whether the result is true or false.
    /// </summary>
    private void OnCompletedExecute(bool result = true)
    {
        Result = result;
        Completed = DateTimeOffset.Now;
        var eventManager = _serviceProvider.GetService<EventManager>();
        eventManager.Add(EventAction.EntitySyncSettings, new
        {
            EntityId = _entity.Id,
            EntityName = _entity.Name,
            HashByBlocks = string.Join(",", _hashByBlocks),
            ExpectedHash = _expectedHash,
            ReceivedHash = _hashFromController
        }, entityId: _entity.Id);
    }

    private void ParseSetting()
    {
        var blocks = new List<byte[]>();
        // "trigger" takes precedence over "triggerHash" when both have offsets. "hash" is
        // mandatory, and each of these uses only its first offset.
        var triggerBlock = _configurationSetting.Meta.FirstOrDefault(u => u.Name == "trigger");
        var triggerHashBlock = _configurationSetting.Meta.FirstOrDefault(u => u.Name == "triggerHash");
        var hashBlock = _configurationSetting.Meta.FirstOrDefault(u => u.Name == "hash");

        if (hashBlock == null || hashBlock.OffsetBlocks.Count == 0)
        {
            throw new ArgumentException(nameof(hashBlock));
        }

        if (triggerBlock != null && triggerBlock.OffsetBlocks.Count != 0)
        {
            _isTriggerHash = false;
            _triggerOffset = triggerBlock.OffsetBlocks[0];
        }
        else if (triggerHashBlock != null && triggerHashBlock.OffsetBlocks.Count != 0)
        {
            _isTriggerHash = true;
            _triggerOffset = triggerHashBlock.OffsetBlocks[0];
        }
        else
        {
            throw new ArgumentException(nameof(triggerBlock));
        }

        _blocks = new List<(ushort, byte[])>();

        _hashOffset = hashBlock.OffsetBlocks[0];

        foreach (var block in _configurationSetting.Meta)
        {
            // System blocks are neither written nor hashed.
            if (block.UsedFor == UsedFor.System)
            {
                continue;
            }

            var blockData = _configurationSetting.Data[block.Name];
            
            // A multiple block writes its i-th data element at its i-th offset, so OffsetBlocks
            // needs at least as many entries as there are elements. The elements are hashed as one
            // concatenated array, and an empty data array leaves the block out of both the writes
            // and the hash.
            if (block.IsMultipleBlock)
            {
                if (!blockData.Any())
                {
                    continue;
                }

                var allBytes = Array.Empty<byte>();
                for (var i = 0; i < blockData.Count(); i++)
                {
                    var registerOffset = block.OffsetBlocks[i];
                    var bytes = ParseBlock(block, blockData[i]);

                    _blocks.Add((registerOffset, bytes));
                    allBytes = allBytes.Concat(bytes).ToArray();
                }

                blocks.Add(allBytes);

                continue;
            }

            var registerOffsetCommon = block.OffsetBlocks[0];
            var bytesCommon = ParseBlock(block, blockData);

            _blocks.Add((registerOffsetCommon, bytesCommon));

            blocks.Add(bytesCommon);
        }

        // CalculateCrc gives a 2-byte CRC for each hashed block, read as a ushort in host byte
        // order. The sequence is lazy and is evaluated when the event is logged.
        _hashByBlocks = blocks.Select(ModbusUtility.CalculateCrc).Select(u => BitConverter.ToUInt16(u));

        var fullArray = blocks.Select(ModbusUtility.CalculateCrc)
            .Aggregate(Array.Empty<byte>(), (acc, u) => acc.Concat(u).ToArray());

        // With several blocks, the expected hash is the CRC over their concatenated CRCs: three
        // blocks give a 6-byte array, and its CRC is the result. With one block, it is simply that
        // block's CRC.
        _expectedHash = blocks.Count > 1
            ? BitConverter.ToUInt16(ModbusUtility.CalculateCrc(fullArray))
            : BitConverter.ToUInt16(fullArray);
    }

    /// <summary>
    /// Builds a zeroed buffer of SizeBlock registers, two bytes each, and copies every attribute's
    /// encoded value to byte Offset * 2. For example, an Int4 at Offset 3 fills bytes 6 to 9, which
    /// are registers 3 and 4. A missing attribute value throws, and a type that GetBytes does not
    /// know leaves its bytes zero.
    /// </summary>
    private static byte[] ParseBlock(ConfigurationSettingMetaBlock block, JToken blockData)
    {
        var result = new byte[block.SizeBlock * 2];

        for (var i = 0; i < result.Length; i++)
        {
            result[i] = 0;
        }

        foreach (var attribute in block.Attributes)
        {
            if (blockData[attribute.Name] == null)
            {
                throw new ArgumentException("BlockData with attribute = [" + attribute.Name + "] is NULL");
            }

            var bytes = GetBytes(attribute.Type, blockData[attribute.Name]);

            bytes?.CopyTo(result, attribute.Offset * 2);
        }

        return result;
    }

    /// <summary>
    /// The type suffix is the byte width: 8, 4 or 2 bytes, and ImpulseCalibrationFactor is written
    /// as a 4-byte float. Value&lt;T&gt; converts the JSON token first, and bytes come in host byte
    /// order; other types return null.
    /// </summary>
    private static byte[]? GetBytes(ConfigurationFieldTypeEnum type, JToken data)
    {
        return type switch
        {
            ConfigurationFieldTypeEnum.Float8 => BitConverter.GetBytes(data.Value<double>()),
            ConfigurationFieldTypeEnum.Float4 => BitConverter.GetBytes(data.Value<float>()),
            ConfigurationFieldTypeEnum.UInt8 => BitConverter.GetBytes(data.Value<ulong>()),
            ConfigurationFieldTypeEnum.Int8 => BitConverter.GetBytes(data.Value<long>()),
            ConfigurationFieldTypeEnum.UInt4 => BitConverter.GetBytes(data.Value<uint>()),
            ConfigurationFieldTypeEnum.Int4 => BitConverter.GetBytes(data.Value<int>()),
            ConfigurationFieldTypeEnum.UInt2 => BitConverter.GetBytes(data.Value<ushort>()),
            ConfigurationFieldTypeEnum.Int2 => BitConverter.GetBytes(data.Value<short>()),
            ConfigurationFieldTypeEnum.ImpulseCalibrationFactor => BitConverter.GetBytes(data.Value<float>()),
            _ => null
        };
    }
}
