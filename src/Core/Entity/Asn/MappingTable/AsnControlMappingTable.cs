using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    /// <summary>
    /// Register offsets of one control block. The same type describes both Control and
    /// ReserveControl, so two instances with different offsets address the two blocks.
    /// </summary>
    public class AsnControlMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Количество циклов
        /// </summary>
        public ushort CycleCount { get; set; }
        /// <summary>
        ///     Источник команды
        /// </summary>
        public ushort SourceCommand { get; set; }
        /// <summary>
        ///     Команда
        /// </summary>
        public ushort Command { get; set; }
        /// <summary>
        ///     Алгоритм
        /// </summary>
        public ushort Algorithm { get; set; }
        /// <summary>
        ///     Заданная доза
        /// </summary>
        public ushort Dose { get; set; }
        /// <summary>
        ///     Заданная доза после Level/Stop
        /// </summary>
        public ushort AdditiveDose { get; set; }
        /// <summary>
        ///     Ручное управление ИНАС
        /// </summary>
        public ushort ManualControl { get; set; }
        /// <summary>
        ///     Дополнительная команда управления
        /// </summary>
        public ushort AdditionalCommand { get; set; }
    }
}
