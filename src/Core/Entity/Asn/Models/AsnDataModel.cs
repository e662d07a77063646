using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Command;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using System;
using System.Collections.Generic;

namespace Sakura.Core.Entity.Asn.Models
{
    /// <summary>
    /// Aggregates everything decoded for one station. Info, AdditionalInfo, SourceControlInfo and
    /// OperationInfo are filled by the matching mapping-table Parse methods.
    /// </summary>
    public class AsnDataModel
    {
        /// <summary>
        ///     Команды управления
        /// </summary>
        public List<EntityCommand> Commands { get; set; }
        /// <summary>
        ///     Состояние перехвата
        /// </summary>
        public AsnInterceptionState InterceptionState { get; set; }
        /// <summary>
        ///     Время смены состояния
        /// </summary>
        public DateTime? ChangedInterceptionState { get; set; }
        /// <summary>
        ///     Информация об исполняемой операции
        /// </summary>
        public AsnInfoModel Info { get; set; }
        /// <summary>
        ///     Дополнительная информация
        /// </summary>
        public AsnAdditionalInfoModel AdditionalInfo { get; set; }
        /// <summary>
        ///     Информация о блоке управления источниками (СПИ)
        /// </summary>
        public SourceControlInfoModel<SourceControl> SourceControlInfo { get; set; }
        /// <summary>
        ///     Экстра-информация об операции
        /// </summary>
        public BaseFillingModel OperationInfo { get; set; }
        /// <summary>
        /// Creates every reference member, so a new model never has a null list or sub-model.
        /// InterceptionState stays at its default, and ChangedInterceptionState stays null until it
        /// is set.
        /// </summary>
        public AsnDataModel()
        {
            Commands = new List<EntityCommand>();
            Info = new AsnInfoModel();
            SourceControlInfo = new SourceControlInfoModel<SourceControl>();
            AdditionalInfo = new AsnAdditionalInfoModel();
            OperationInfo = new BaseFillingModel();
        }
    }
}
