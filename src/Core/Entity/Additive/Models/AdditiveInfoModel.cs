using Sakura.Core.Entity.Additive.Enums;

namespace Sakura.Core.Entity.Additive.Models
{
    /// <summary>
    /// Информация Дозатора
    /// </summary>
    public class AdditiveInfoModel
	{   
        /// <summary>
        /// Состояние дозатора
        /// </summary>
        public AdditiveStateEnum State { get; set; }

        /// <summary>
        /// Текущее состояние
        /// </summary>
        public ushort CurrentState { get; set; }

        /// <summary>
        /// Режим работы станции
        /// </summary>
        public AdditiveModeEnum Mode { get; set; }

        /// <summary>
        /// Источник управления
        /// </summary>
        public AdditiveSourceEnum Source { get; set; }

        /// <summary>
        /// Текущий код ошибки
        /// </summary>
        public ushort CurrentErrorCode { get; set; }

        /// <summary>
        /// Код последней ошибки
        /// </summary>
        public ushort LastErrorCode { get; set; }

        /// <summary>
        /// Номер последней совершенной операции
        /// </summary>
        public uint LastOperationNumber { get; set; }

        /// <summary>
        /// Номер последнего протокола
        /// </summary>
        public uint LastEventNumber { get; set; }

        /// <summary>
        /// Заданная доза
        /// </summary>
        public float CurrDose { get; set; }

        /// <summary>
        /// Заданная скорость
        /// </summary>
        public float CurrSetSpeed { get; set; }

        /// <summary>
        /// Текущая концентрация дозирования (% об.)
        /// </summary>
        public float CurrConcentration { get; set; }

        /// <summary>
        /// Доза задания виртуального объема
        /// </summary>
        public float VirtualVolume { get; set; }

        /// <summary>
        /// Текущий объем
        /// </summary>
        public float CurrVolume { get; set; }

        /// <summary>
        /// Текущая масса
        /// </summary>
        public float CurrMass { get; set; }

        /// <summary>
        /// Суммарный объем
        /// </summary>
        public double SumVolume { get; set; }

        /// <summary>
        /// Суммарная масса
        /// </summary>
        public double SumMass { get; set; }

        /// <summary>
        /// Объемный расход
        /// </summary>
        public float VolumeFlow { get; set; }

        /// <summary>
        /// Массовый расход
        /// </summary>
        public float MassFlow { get; set; }

        /// <summary>
        /// Плотность
        /// </summary>
        public float Density { get; set; }

        /// <summary>
        /// Температура
        /// </summary>
        public float Temperature { get; set; }

        /// <summary>
        /// Калибровочный коэффициент
        /// </summary>
        public float CalibrationFactor { get; set; }
	} // End of Class
} // End of Namespace
