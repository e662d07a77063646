using Sakura.Core.Entity.Command;
using Sakura.Core.Entity.Asn.Enums;
using System;
using System.Collections.Generic;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Additive.Enums;

namespace Sakura.Core.Entity.Additive.Models
{
    /// <summary>
    /// Данные Дозатора
    /// </summary>
    public class AdditiveDataModel
	{   
        /// <summary>
        /// Every part starts non-null, so the control methods can read Info and SourceControlInfo
        /// before the first poll. ChangedInterceptionState stays null until the first interception
        /// change, and the timeout check skips it while null.
        /// </summary>
        public AdditiveDataModel()
        {
    		Commands = new List<EntityCommand>();
            Info = new AdditiveInfoModel();
			AdditionalInfo = new AdditiveAdditionalInfoModel();
			OperationInfo = new AdditiveOperationInfoModel();
			SourceControlInfo = new SourceControlInfoModel<AdditiveSourceEnum>();
        }

		/// <summary>
		/// Команды
		/// </summary>
        public List<EntityCommand> Commands { get; set; }

        /// <summary>
        /// Состояние перехвата управления
        /// </summary>
        public AsnInterceptionState InterceptionState { get; set; }

        /// <summary>
        /// Дата смены состояния перехвата управления
        /// </summary>
        public DateTime? ChangedInterceptionState { get; set; }

        /// <summary>
		/// Информация
		/// </summary>
        public AdditiveInfoModel Info { get; set; }
        
        /// <summary>
		/// Доп. информация
		/// </summary>
        public AdditiveAdditionalInfoModel AdditionalInfo { get; set; }
        
        /// <summary>
		/// Информация об операции
		/// </summary>
        public AdditiveOperationInfoModel OperationInfo { get; set; }
        
        /// <summary>
		/// Информация о источнике управления
		/// </summary>
        public SourceControlInfoModel<AdditiveSourceEnum> SourceControlInfo { get; set; }
	} // End of Class
} // End of Namespace
