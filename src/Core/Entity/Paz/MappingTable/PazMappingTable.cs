using Sakura.Core.Entity.Asn.MappingTable;
using Sakura.Core.Entity.Command;
using Sakura.Core.Entity.Paz.Enums;

namespace Sakura.Core.Entity.Paz.MappingTable;

/// <summary>
///     Таблица соответствия ПЗ
/// </summary>
public class PazMappingTable
{
    /// <summary>
    ///     Карта команд
    /// </summary>
    public List<EntityCommand> Commands { get; set; }

    /// <summary>
    ///     Таблица соответствия управления
    /// </summary>
    public PazControlMappingTable Control { get; set; }

    /// <summary>
    ///     Таблица соответствия состояния управления
    /// </summary>
    public SourceControlInfoMappingTable<PazSourceEnum> SourceControlInfo { get; set; }
    
    /// <summary>
    ///     Таблица соответствия информации
    /// </summary>
    public PazInfoMappingTable Info { get; set; }
    
    /// <summary>
    ///     Таблица соответствия информации о задвижке
    /// </summary>
    public PazValveInfoMappingTable ValveInfo { get; set; }
    
    /// <summary>
    ///     Таблица соответствия информация состояния блоков
    /// </summary>
    public PazBlockInfoMappingTable BlockInfo { get; set; }
}
