using System.Collections.Generic;
using Sakura.Core.Entity.Additive.MappingTable;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Core.Entity.Additive
{
    /// <summary>
    /// Метаданные объекта сущности Дозатора
    /// </summary>
    public class AdditiveEntityMeta
    {
        /// <summary>
        /// Атрибуты объекта сущности
        /// </summary>
        public Dictionary<string, List<ConfigurationAttributeModel>> Attributes {get; set;}

        /// <summary>
        /// Таблица регистров
        /// </summary>
        public AdditiveMappingTable MappingTable { get; set; }
    }
}
