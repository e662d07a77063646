using Sakura.Core.Entity.Asn.MappingTable;
using Sakura.Core.Entity.Additive.Enums;

namespace Sakura.Core.Entity.Additive.MappingTable
{
    /// <summary>
    /// Таблица регистров присадки
    /// </summary>
    public class AdditiveMappingTable
    {
        /// <summary>
        /// Таблица управления
        /// </summary>
        public AdditiveControlMappingTable Control { get; set; }
        /// <summary>
        /// Таблица параметров
        /// </summary>
        public AdditiveInfoMappingTable Info { get; set; }
        /// <summary>
        /// Таблица дополнительных параметров
        /// </summary>
        public AdditiveAdditionalInfoMappingTable AdditionalInfo { get; set; }
        /// <summary>
        /// Таблица операционных параметров прикрепленных к операциям
        /// </summary>
        public AdditiveOperationInfoMappingTable OperationInfo { get; set; }
        /// <summary>
        /// Таблица управления платформой
        /// </summary>
        public SourceControlInfoMappingTable<AdditiveSourceEnum> SourceControlInfo { get; set; }
    }
}
