using Sakura.Core.Entity.Asn.Enums;

namespace Sakura.Core.Entity.Asn.Models
{
    /// <summary>
    /// TSourceEnum lets each station kind use its own source enum. AsnDataModel instantiates it
    /// with SourceControl.
    /// </summary>
    public class SourceControlInfoModel<TSourceEnum>
    {
        /// <summary>
        ///     Доступные источники управления
        /// </summary>
        public ushort Available { get; set; }
        /// <summary>
        ///     Состояние
        /// </summary>
        public SourceControlState State { get; set; }
        /// <summary>
        ///     Запрос
        /// </summary>
        public SourceControlCommand Request { get; set; }
        /// <summary>
        ///     Источник
        /// </summary>
        public TSourceEnum Source { get; set; }
        /// <summary>
        ///     Коды ошибок
        /// </summary>
        public ushort Errors { get; set; }
    }
}
