using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Entity.Additive.MappingTable
{
    /// <summary>
    /// Each field is a register index into the AdditionalInfo block as read, counted from 0, not an
    /// absolute address.
    /// </summary>
    public class AdditiveAdditionalInfoMappingTable : ModbusMappingTable
    {   
        /// <summary>
        /// Внешние контактные ошибки
        /// </summary>
        public ushort ExternalErrors { get; set; }

        /// <summary>
        /// Внешние контактные предупреждения
        /// </summary>
        public ushort ExternalWarnings { get; set; }

        /// <summary>
        /// Качество измерения агрегата
        /// </summary>
        public ushort MeasQuality { get; set; }

        /// <summary>
        /// Параметры качества измерения 
        /// </summary>
        public ushort MeasQualityError { get; set; }

        /// <summary>
        /// Состояние входов
        /// </summary>
        public ushort InputState { get; set; }

        /// <summary>
        /// Качество входов
        /// </summary>
        public ushort InputQuality { get; set; }

        /// <summary>
        /// Ошибки качества входов
        /// </summary>
        public ushort InputQualityError { get; set; }

        /// <summary>
        /// Приостанов
        /// </summary>
        public ushort Interrupts { get; set; }

        /// <summary>
        /// Предупреждения от приостановов 
        /// </summary>
        public ushort InterruptsWarnings { get; set; }

        /// <summary>
        /// Блокировки
        /// </summary>
        public ushort Blocks { get; set; }

        /// <summary>
        /// Предупреждения от блокировок
        /// </summary>
        public ushort BlocksWarning { get; set; }

        /// <summary>
        /// Выходы
        /// </summary>
        public ushort Outputs { get; set; }

        /// <summary>
        /// ExternalErrors and ExternalWarnings are 32-bit values built from two registers each.
        /// Indexes such as 0 and 2 leave room for both, with MeasQuality from 4. Any
        /// single-register index at or past the block length throws IndexOutOfRangeException.
        /// </summary>
        public AdditiveAdditionalInfoModel Parse(ushort[] data)
        {
            return new AdditiveAdditionalInfoModel()
            {
                ExternalErrors = ModbusRegisterHelper.RegisterToUInt32(ref data, this.ExternalErrors),
                ExternalWarnings = ModbusRegisterHelper.RegisterToUInt32(ref data, this.ExternalWarnings),
                MeasQuality = data[MeasQuality],
                MeasQualityError = data[MeasQualityError],
                InputState = data[InputState],
                InputQuality = data[InputQuality],
                InputQualityError = data[InputQualityError],
                Interrupts = data[Interrupts],
                InterruptsWarnings = data[InterruptsWarnings],
                Blocks = data[Blocks],
                BlocksWarning = data[BlocksWarning],
                Outputs = data[Outputs]
            };
        }
    } // End of Class
} // End of Namespace
