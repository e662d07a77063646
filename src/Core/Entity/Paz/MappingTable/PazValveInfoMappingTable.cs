using Sakura.Core.Entity.Common;
using Sakura.Core.Entity.Paz.Models;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Entity.Paz.MappingTable;

/// <summary>
///     Таблица соответствия информации о задвижке
/// </summary>
public class PazValveInfoMappingTable : ModbusMappingTable
{
    /// <summary>
    ///     Режим управления
    /// </summary>
    public ushort Mode { get; set; }

    /// <summary>
    ///     Состояние
    /// </summary>
    public ushort Status { get; set; }
    
    /// <summary>
    ///     Состояние ошибки
    /// </summary>
    public ushort Error { get; set; }

    /// <summary>
    ///     Состояние состояния
    /// </summary>
    public ushort State { get; set; }

    /// <summary>
    ///     Позиция задвижки
    /// </summary>
    public ushort Position { get; set; }
    
    /// <summary>
    ///     Установка позиции задвижки
    /// </summary>
    public ushort PositionSp { get; set; }
    
    /// <summary>
    ///     Спарсить данные в модель
    /// </summary>
    /// <param name="data">Данные с транспорта</param>
    /// <returns>Модель объекта</returns>
    public PazValveInfoModel Parse(ushort[] data)
    {
        // Mode, Status, Error and State are single registers. Position and PositionSp index the
        // first register of a 32-bit float spanning two 16-bit registers, so index + 1 must also
        // lie inside the block.
        return new PazValveInfoModel()
        {
            Mode = data[Mode],
            Status = data[Status],
            Error = data[Error],
            State = data[State],
            Position = ModbusRegisterHelper.RegisterToFloat(ref data, Position),
            PositionSp = ModbusRegisterHelper.RegisterToFloat(ref data, PositionSp),
        };
    }
}
