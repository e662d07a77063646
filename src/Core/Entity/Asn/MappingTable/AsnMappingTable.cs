using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    /// <summary>
    /// Groups the offset tables for each register block of a station. OperationInfo,
    /// ArchiveOperationInfo and ArchiveEventInfo share AsnOperationInfoMappingTable. Live and
    /// archived records therefore decode through the same Parse and need the same field layout at
    /// different offsets.
    /// </summary>
    public class AsnMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Управление
        /// </summary>
        public AsnControlMappingTable Control { get; set; }
        /// <summary>
        ///     Резервное управление
        /// </summary>
        public AsnControlMappingTable ReserveControl { get; set; }
        /// <summary>
        ///     Управление архивом
        /// </summary>
        public AsnArchiveControlMappingTable ArchiveControl { get; set; }
        /// <summary>
        ///     Блок управления источниками
        /// </summary>
        public SourceControlInfoMappingTable<Enums.SourceControl> SourceControlInfo { get; set; }
        /// <summary>
        ///     Информация
        /// </summary>
        public AsnInfoMappingTable Info { get; set; }
        /// <summary>
        ///     Дополнительная информация
        /// </summary>
        public AsnAdditionalInfoMappingTable AdditionalInfo { get; set; }
        /// <summary>
        ///     Экстра-информация операции
        /// </summary>
        public AsnOperationInfoMappingTable OperationInfo { get; set; }
        /// <summary>
        ///     Информация о событиях
        /// </summary>
        public AsnEventInfoMappingTable EventInfo { get; set; }
        /// <summary>
        ///     Экстра-информация об архивной операции
        /// </summary>
        public AsnOperationInfoMappingTable ArchiveOperationInfo { get; set; }
        /// <summary>
        ///     Информация об архивном событии
        /// </summary>
        public AsnOperationInfoMappingTable ArchiveEventInfo { get; set; }
    }
}
