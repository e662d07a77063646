namespace Sakura.Core.Entity.Additive.Models
{
    /// <summary>
    /// Дополнительная информация Дозатора
    /// </summary>
    public class AdditiveAdditionalInfoModel
	{   
        /// <summary>
        /// Внешние контактные ошибки
        /// </summary>
        public uint ExternalErrors { get; set; }

        /// <summary>
        /// Внешние контактные предупреждения
        /// </summary>
        public uint  ExternalWarnings { get; set; }

        /// <summary>
        /// Качество измерения агрегата
        /// </summary>
        public ushort  MeasQuality { get; set; }

        /// <summary>
        /// Параметры качества измерения 
        /// </summary>
        public ushort  MeasQualityError { get; set; }

        /// <summary>
        /// Состояние входов
        /// </summary>
        public ushort  InputState { get; set; }

        /// <summary>
        /// Качество входов
        /// </summary>
        public ushort  InputQuality { get; set; }

        /// <summary>
        /// Ошибки качества входов
        /// </summary>
        public ushort  InputQualityError { get; set; }

        /// <summary>
        /// Приостанов
        /// </summary>
        public ushort  Interrupts { get; set; }

        /// <summary>
        /// Предупреждения от приостановов 
        /// </summary>
        public ushort  InterruptsWarnings { get; set; }

        /// <summary>
        /// Блокировки
        /// </summary>
        public ushort  Blocks { get; set; }

        /// <summary>
        /// Предупреждения от блокировок
        /// </summary>
        public ushort  BlocksWarning { get; set; }

        /// <summary>
        /// Выходы
        /// </summary>
        public ushort  Outputs { get; set; }
	} // End of Class
} // End of Namespace
