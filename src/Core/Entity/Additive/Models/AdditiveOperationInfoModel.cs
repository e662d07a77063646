using Sakura.Core.Entity.Additive.Enums;
using System;

namespace Sakura.Core.Entity.Additive.Models
{
    /// <summary>
    /// Информация об операции Дозатора
    /// </summary>
    public class AdditiveOperationInfoModel
	{   
        /// <summary>
        /// Идентификатор операции на АСН
        /// </summary>
        public uint NumberOfOperation { get; set; }

        /// <summary>
        /// Номер дозатора
        /// </summary>
        public ushort NumberOfDispenser { get; set; }

        /// <summary>
        /// Время начала
        /// </summary>
        public DateTime TimeStart { get; set; }

        /// <summary>
        /// Время окончания
        /// </summary>
        public DateTime TimeFinish { get; set; }

        /// <summary>
        /// Суммарный объем в начале
        /// </summary>
        public double StartSumVolume { get; set; }

        /// <summary>
        /// Суммарный масса в начале
        /// </summary>
        public double StartSumMass { get; set; }

        /// <summary>
        /// Суммарный объем в конце
        /// </summary>
        public double EndSumVolume { get; set; }

        /// <summary>
        /// Суммарный масса в конце
        /// </summary>
        public double EndSumMass { get; set; }

        /// <summary>
        /// Выданная доза
        /// </summary>
        public float Dose { get; set; }

        /// <summary>
        /// Объем
        /// </summary>
        public float Volume { get; set; }

        /// <summary>
        /// Масса
        /// </summary>
        public float Mass { get; set; }

        /// <summary>
        /// Средняя объемная температура
        /// </summary>
        public float MeanTemperature { get; set; }

        /// <summary>
        /// Текущая объемная температура
        /// </summary>
        public float LastTemperature { get; set; }

        /// <summary>
        /// Средняя плотность (при 15)
        /// </summary>
        public float MeanDensity { get; set; }

        /// <summary>
        /// Плотность (при 15)
        /// </summary>
        public float LastDensity { get; set; }

        /// <summary>
        /// Номер агрегата
        /// </summary>
        public ushort UnitNumber { get; set; }

        /// <summary>
        /// Режим дозирования
        /// </summary>
        public AdditiveModeEnum Mode { get; set; }

        /// <summary>
        /// Источник команды
        /// </summary>
        public ushort Source { get; set; }

        /// <summary>
        /// Контрольная сумма
        /// </summary>
        public ushort CheckSum { get; set; }
	} // End of Class
} // End of Namespace
