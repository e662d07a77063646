using Sakura.Core.Entity.Simple;
using Sakura.Core.Unit.Common.Transport.Modbus;

namespace Sakura.Core.Entity.Command;

/// <summary>
/// Команда изменения состояния коммутационного аппарата.
/// </summary>
public class SwitchChangeCommand : EntityCommand
{
    private readonly ushort _newValue;
    private readonly IModbusTransport _transport;
    
    private Dictionary<string, ushort> _controlMappingTable { get; set; }
    
    /// <inheritdoc/>
    public override string CommandName { get; protected set; } = "SwitchChangeCommand";

    /// <summary>
    /// Конструктор класса.
    /// </summary>
    /// <param name="meta">Метаданные объекта.</param>
    /// <param name="newValue">Новое значение коммутационного аппарата.</param>
    /// <param name="modbusTransport">Транспорт устройства.</param>
    public SwitchChangeCommand(SimpleEntityMeta meta, ushort newValue, IModbusTransport modbusTransport)
    {
        _newValue = newValue;
        _controlMappingTable = meta.MappingTable["control"];
        _transport = modbusTransport;
    }

    /// <inheritdoc/>
    public override bool Execute(Dictionary<string, Dictionary<string, object>> data)
    {
        // Writes once. Later calls return true without touching the device, also after a write
        // that threw: that one completes without a result.
        if (Completed.HasValue)
        {
            return true;
        }

        Counter++;
        try
        {
            // Register = control offset + the "select" entry. A missing key throws
            // KeyNotFoundException here, on the first Execute.
            _transport.WriteRegister(
                (ushort)(_controlMappingTable["offset"] + _controlMappingTable["select"]), 
                _newValue);
        
            Result = true;
        }
        finally
        {
            Completed = DateTimeOffset.Now;
        }
        return true;
    }
}
