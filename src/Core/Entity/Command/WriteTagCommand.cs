using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity.Simple;
using Sakura.Core.Unit.Common.Transport.Modbus;

namespace Sakura.Core.Entity.Command;

/// <summary>
/// Команда для записи данных по регистру.
/// </summary>
public class WriteTagCommand : EntityCommand
{
    private ushort _registerOffset;
    private ushort _data;
    private readonly IModbusTransport _transport;

    /// <inheritdoc/>
    public override string CommandName { get; protected set; } = "WriteTagCommand";

    /// <summary>
    /// Конструктор класса.
    /// </summary>
    /// <param name="tag">Параметр.</param>
    /// <param name="configurationMeta">Модель конфигурации.</param>
    /// <param name="modbusTransport">Транспорт устройства.</param>
    /// <exception cref="ArgumentException">Некорректное полное имя параметра.</exception>
    /// <exception cref="ArgumentNullException">Отсутствие группы параметров/параметра в модели конфигурации.</exception>
    /// <exception cref="NotImplementedException">Попытка записи значения в параметр только для чтения.</exception>
    public WriteTagCommand(TagModel tag, string configurationMeta, IModbusTransport modbusTransport)
    {
        _transport = modbusTransport;
        Init(tag, configurationMeta);
    }

    /// <inheritdoc/>
    public override bool Execute(Dictionary<string, Dictionary<string, object>> data)
    {
        // Writes once. Later calls return true without writing again, also after a write that
        // threw: that one completes without a result.
        if (Completed.HasValue)
        {
            return true;
        }

        Counter++;
        try
        {
            _transport.WriteRegister(_registerOffset, _data);
            Result = true;
        }
        finally
        {
            Completed = DateTimeOffset.Now;
        }
        return true;
    }

    /// <summary>
    /// All checks run in the constructor, so a bad tag fails before any write.
    /// </summary>
    private void Init(TagModel tag, string configurationMeta)
    {
        var tagNameParts = tag.Name.Split('.');

        // Tag names must be exactly "group.attribute", with one dot.
        if (tagNameParts.Length != 2)
        {
            throw new ArgumentException(tag.Name);
        }

        var meta = JsonConvert.DeserializeObject<SimpleEntityMeta>(configurationMeta)!;

        if (!meta.Attributes.ContainsKey(tagNameParts[0]))
        {
            throw new ArgumentNullException(tagNameParts[0]);
        }

        var attributes = meta.Attributes[tagNameParts[0]];
        var attribute = attributes.Find(x => x.Name == tagNameParts[1]);
        
        if (attribute == null)
        {
            throw new ArgumentNullException(tagNameParts[1]);
        }
        
        // Only read-only attributes are rejected.
        if (attribute.Access == Modules.Configuration.Models.ConfigurationAttributeAccessType.R)
        {
            throw new NotImplementedException();
        }

        var mappingTable = meta.MappingTable[tagNameParts[0]];

        // Register = group offset + the attribute's entry in that group's mapping, e.g. offset 100
        // and entry 5 give register 105. A missing entry throws.
        _registerOffset = (ushort)(mappingTable["offset"] + mappingTable[tagNameParts[1]]);
        // Convert.ToUInt16 throws OverflowException outside 0..65535 and rounds fractions, so 3.6
        // becomes 4.
        _data = Convert.ToUInt16(tag.Value);
    }
}
