using System;
using System.Linq;
using System.Text;

namespace Sakura.Core.Entity.Asn.Models
{
    /// <summary>
    /// Holds decoded values, unlike AsnAdditionalInfoMappingTable, whose same-named properties are
    /// register offsets. Property widths here set the ToBytes layout.
    /// </summary>
    public class AsnAdditionalInfoModel
    {
        /// <summary>
        /// Действующие сигналы ОУ
        /// </summary>
        public uint Signals { get; set; }
        /// <summary>
        /// Состояния сигналов ОУ
        /// </summary>
        public uint SignalsState { get; set; }
        /// <summary>
        /// Запрещенные сигналы ОУ
        /// </summary>
        public uint SignalsDisable { get; set; }
        /// <summary>
        /// Маска запрета в разрешенных операциях
        /// </summary>
        public uint SignalMaskPermissions { get; set; }
        /// <summary>
        /// Маска запрета по запрещенным операциям
        /// </summary>
        public uint SignalMaskProhibitions { get; set; }
        /// <summary>
        /// Маска запрещения в прерванных операциях
        /// </summary>
        public uint SignalMaskInterrupts { get; set; }
        /// <summary>
        /// Сигналы ошибок управления АСН
        /// </summary>
        public uint SignalErrors { get; set; }
        /// <summary>
        /// Сигналы предупреждения управления АСН
        /// </summary>
        public uint SignalWarnings { get; set; }
        /// <summary>
        /// Сигналы учета качества АСН
        /// </summary>
        public uint SignalQuality { get; set; }
        /// <summary>
        /// Сигналы ошибок учета качества
        /// </summary>
        public uint SignalQualityError { get; set; }
        /// <summary>
        /// Состояние учета качества АСН
        /// </summary>
        public ushort MeasQuality { get; set; }
        /// <summary>
        /// Состояние ошибок учета качества
        /// </summary>
        public ushort MeasQualityError { get; set; }
        /// <summary>
        /// Внешние ошибки АСН
        /// </summary>
        public ulong ExternalErrors { get; set; }
        /// <summary>
        /// Внешние предупреждения АСН
        /// </summary>
        public ulong ExternalWarnings { get; set; }
        /// <summary>
        /// Блокировки АСН
        /// </summary>
        public ushort Blocks { get; set; }
        /// <summary>
        /// Блокировки при предупреждениях АСН
        /// </summary>
        public ushort BlocksWarnings { get; set; }
        /// <summary>
        /// Прерывания АСН
        /// </summary>
        public ushort Interrupts { get; set; }
        /// <summary>
        /// Прерывания АСН при предупреждениях
        /// </summary>
        public ushort InterruptsWarnings { get; set; }
        /// <summary>
        /// Включение/выключение выходов АСН
        /// </summary>
        public ushort Outputs { get; set; }
        /// <summary>
        /// Внутренние запреты АСН
        /// </summary>
        public ushort InternalProhibitions { get; set; }
        /// <summary>
        /// Packs the fields in declaration order into 72 bytes. There are ten 4-byte uints (0–39),
        /// MeasQuality and MeasQualityError (40–43), ExternalErrors (44–51) and ExternalWarnings
        /// (52–59), then six 2-byte values (60–71).
        /// </summary>
        public byte[] ToBytes()
        {
            // BitConverter writes each value in host byte order. Reordering these calls, or
            // changing a property's type, shifts every later byte offset in the result.
            return BitConverter.GetBytes(Signals)
                .Concat(BitConverter.GetBytes(SignalsState))
                .Concat(BitConverter.GetBytes(SignalsDisable))
                .Concat(BitConverter.GetBytes(SignalMaskPermissions))
                .Concat(BitConverter.GetBytes(SignalMaskProhibitions))
                .Concat(BitConverter.GetBytes(SignalMaskInterrupts))
                .Concat(BitConverter.GetBytes(SignalErrors))
                .Concat(BitConverter.GetBytes(SignalWarnings))
                .Concat(BitConverter.GetBytes(SignalQuality))
                .Concat(BitConverter.GetBytes(SignalQualityError))
                .Concat(BitConverter.GetBytes(MeasQuality))
                .Concat(BitConverter.GetBytes(MeasQualityError))
                .Concat(BitConverter.GetBytes(ExternalErrors))
                .Concat(BitConverter.GetBytes(ExternalWarnings))
                .Concat(BitConverter.GetBytes(Blocks))
                .Concat(BitConverter.GetBytes(BlocksWarnings))
                .Concat(BitConverter.GetBytes(Interrupts))
                .Concat(BitConverter.GetBytes(InterruptsWarnings))
                .Concat( BitConverter.GetBytes( Outputs ) )
                .Concat( BitConverter.GetBytes(InternalProhibitions))
                .ToArray();
        }
    }
}
