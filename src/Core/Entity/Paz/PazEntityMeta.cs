using Sakura.Core.Entity.Paz.MappingTable;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Core.Entity.Paz;

/// <summary>
/// Deserialized from the entity's Meta JSON. MappingTable must be present because PazEntity reads
/// it when constructed.
/// </summary>
public class PazEntityMeta
{
    /// <summary>
    ///     Список атрибутов (настроек) ПЛК/УСО
    /// </summary>
    public Dictionary<string, List<ConfigurationAttributeModel>> Attributes { get; set; }

    /// <summary>
    /// Таблица соответствия АЗ
    /// </summary>
    public PazMappingTable MappingTable { get; set; }
}
