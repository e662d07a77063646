using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    /// <summary>
    /// Every property is a zero-based register index into the array given to Parse, not a value.
    /// Offsets are independent, and overlaps are not detected.
    /// </summary>
    public class AsnAdditionalInfoMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Действующие сигналы ОУ
        /// </summary>
        public ushort Signals { get; set; }
        /// <summary>
        ///     Состояния сигналов ОУ
        /// </summary>
        public ushort SignalsState { get; set; }
        /// <summary>
        ///     Запрещенные сигналы ОУ
        /// </summary>
        public ushort SignalsDisable { get; set; }
        /// <summary>
        ///     Маска запрета в разрешенных операциях
        /// </summary>
        public ushort SignalMaskPermissions { get; set; }
        /// <summary>
        ///     Маска запрета по запрещенным операциям
        /// </summary>
        public ushort SignalMaskProhibitions { get; set; }
        /// <summary>
        ///     Маска запрещения в прерванных операциях
        /// </summary>
        public ushort SignalMaskInterrupts { get; set; }
        /// <summary>
        ///     Сигналы ошибок управления АСН
        /// </summary>
        public ushort SignalErrors { get; set; }
        /// <summary>
        ///     Сигналы предупреждения управления АСН
        /// </summary>
        public ushort SignalWarnings { get; set; }
        /// <summary>
        ///     Сигналы учета качества АСН
        /// </summary>
        public ushort SignalQuality { get; set; }
        /// <summary>
        ///     Сигналы ошибок учета качества
        /// </summary>
        public ushort SignalQualityError { get; set; }
        /// <summary>
        ///     Состояние учета качества АСН
        /// </summary>
        public ushort MeasQuality { get; set; }
        /// <summary>
        ///     Состояние ошибок учета качества
        /// </summary>
        public ushort MeasQualityError { get; set; }
        /// <summary>
        ///     Внешние ошибки АСН
        /// </summary>
        public ushort ExternalErrors { get; set; }
        /// <summary>
        ///     Внешние предупреждения АСН
        /// </summary>
        public ushort ExternalWarnings { get; set; }
        /// <summary>
        ///     Блокировки АСН
        /// </summary>
        public ushort Blocks { get; set; }
        /// <summary>
        ///     Блокировки при предупреждениях АСН
        /// </summary>
        public ushort BlocksWarnings { get; set; }
        /// <summary>
        ///     Прерывания АСН
        /// </summary>
        public ushort Interrupts { get; set; }
        /// <summary>
        ///     Прерывания АСН при предупреждениях
        /// </summary>
        public ushort InterruptsWarnings { get; set; }
        /// <summary>
        ///     Включение/выключение выходов АСН
        /// </summary>
        public ushort Outputs { get; set; }
        /// <summary>
        ///     Внутренние запреты АСН
        /// </summary>
        public ushort InternalProhibitions { get; set; }
        /// <summary>
        /// A 32-bit field spans two 16-bit registers starting at its offset, and a 64-bit field
        /// spans four. For example, ExternalErrors at 20 covers 20–23. Fields read directly as
        /// data[x] use one register, and an offset past the array end throws
        /// IndexOutOfRangeException. The array must therefore reach the highest offset plus that
        /// field's width. Only the helper calls receive data by ref.
        /// </summary>
        public AsnAdditionalInfoModel Parse(ushort[] data)
            => new()
            {
                Signals = ModbusRegisterHelper.RegisterToUInt32(ref data, Signals),
                SignalsState = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalsState),
                SignalsDisable = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalsDisable),
                SignalMaskPermissions = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalMaskPermissions),
                SignalMaskProhibitions = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalMaskProhibitions),
                SignalMaskInterrupts = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalMaskInterrupts),
                SignalErrors = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalErrors),
                SignalWarnings = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalWarnings),
                SignalQuality = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalQuality),
                SignalQualityError = ModbusRegisterHelper.RegisterToUInt32(ref data, SignalQualityError),
                MeasQuality = data[MeasQuality],
                MeasQualityError = data[MeasQualityError],
                ExternalErrors = ModbusRegisterHelper.RegisterToUInt64(ref data, ExternalErrors),
                ExternalWarnings = ModbusRegisterHelper.RegisterToUInt64(ref data, ExternalWarnings),
                Blocks = data[Blocks],
                BlocksWarnings = data[BlocksWarnings],
                Interrupts = data[Interrupts],
                InterruptsWarnings = data[InterruptsWarnings],
                Outputs = data[Outputs],
                InternalProhibitions = data[InternalProhibitions]
            };
    }
}
