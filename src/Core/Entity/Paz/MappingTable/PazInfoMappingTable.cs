using Sakura.Core.Entity.Common;
using Sakura.Core.Entity.Paz.Enums;
using Sakura.Core.Entity.Paz.Models;

namespace Sakura.Core.Entity.Paz.MappingTable;

/// <summary>
///     Таблица соответствия информации
/// </summary>
public class PazInfoMappingTable : ModbusMappingTable
{
    /// <summary>
    ///     Состояние АЗ
    /// </summary>
    public ushort State { get; set; }

    /// <summary>
    ///     Количество блоков
    /// </summary>
    public ushort Blocks { get; set; }

    /// <summary>
    ///     Код ошибки
    /// </summary>
    public ushort ErrorCode { get; set; }

    /// <summary>
    ///     Спарсить данные в модель
    /// </summary>
    /// <param name="data">Данные с транспорта</param>
    /// <returns>Модель информация</returns>
    public PazInfoModel Parse(ushort[] data)
    {
        // The raw value is cast to PazStateEnum unchecked. A number with no named member passes
        // through and never equals a known state.
        return new PazInfoModel()
        {
            State = (PazStateEnum)data[State],
            Blocks = data[Blocks],
            ErrorCode = data[ErrorCode],
        };
    }
}
