using Sakura.Core.Entity.Common;

namespace Sakura.Core.Entity.Paz.MappingTable;

/// <summary>
///     Таблица соответствия управления
/// </summary>
public class PazControlMappingTable : ModbusMappingTable
{
    /// <summary>
    ///     Счетчик циклов
    /// </summary>
    public ushort CycleCount { get; set; }
    
    /// <summary>
    ///     Карта запуска источника управления
    /// </summary>
    public ushort SourceCommand { get; set; }

    /// <summary>
    ///     Регистр команд
    /// </summary>
    public ushort Command { get; set; }
}
