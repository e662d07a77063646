using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    /// <summary>
    /// Register offsets of the live information block. Each property is a zero-based index into the
    /// array passed to Parse.
    /// </summary>
    public class AsnInfoMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Сумматор объема
        /// </summary>
        public ushort SumVolume { get; set; }
        /// <summary>
        ///     Сумматор массы
        /// </summary>
        public ushort SumMass { get; set; }
        /// <summary>
        ///     Коэффициент преобразования СУИТ в<br />
        ///     m3*1000 для Volume<br />
        ///     kg*1000 для Mass
        /// </summary>
        public ushort CalibrationFactor { get; set; }
        /// <summary>
        ///     Объемный расход
        /// </summary>
        public ushort VolumeFlow { get; set; }
        /// <summary>
        ///     Массовый расход
        /// </summary>
        public ushort MassFlow { get; set; }
        /// <summary>
        ///     Плотность
        /// </summary>
        public ushort Density { get; set; }
        /// <summary>
        ///     Температура
        /// </summary>
        public ushort Temperature { get; set; }
        /// <summary>
        ///     Давление
        /// </summary>
        public ushort Pressure { get; set; }
        /// <summary>
        ///     Текущий объем выданный в операции
        /// </summary>
        public ushort CurrVolume { get; set; }
        /// <summary>
        ///     Текущая масса выданная в операции
        /// </summary>
        public ushort CurrMass { get; set; }
        /// <summary>
        ///     Текущая доза выданная в операции
        /// </summary>
        public ushort CurrDose { get; set; }
        /// <summary>
        ///     Номер последней операции
        /// </summary>
        public ushort LastOperationNumber { get; set; }
        /// <summary>
        ///     Состояние выполнения операции
        /// </summary>
        public ushort State { get; set; }
        /// <summary>
        ///     Номер текущего алгоритма
        /// </summary>
        public ushort CurrentState { get; set; }
        /// <summary>
        ///     Источник управления
        /// </summary>
        public ushort Source { get; set; }
        /// <summary>
        ///     Номер выполняемого алгоритма
        /// </summary>
        public ushort Algorithm { get; set; }
        /// <summary>
        ///     Тип операции
        /// </summary>
        public ushort OperationType { get; set; }
        /// <summary>
        ///     Номер последнего события
        /// </summary>
        public ushort NumberOfLastEvent { get; set; }
        /// <summary>
        ///     Код ошибки
        /// </summary>
        public ushort ErrorCode { get; set; }
        /// <summary>
        ///     Код ошибки 1
        /// </summary>
        public ushort ErrorHistory1 { get; set; }
        /// <summary>
        ///     Код ошибки 2
        /// </summary>
        public ushort ErrorHistory2 { get; set; }
        /// <summary>
        ///     Код ошибки 3
        /// </summary>
        public ushort ErrorHistory3 { get; set; }
        /// <summary>
        ///     Код ошибки 4
        /// </summary>
        public ushort ErrorHistory4 { get; set; }
        /// <summary>
        ///     Код ошибки 5
        /// </summary>
        public ushort ErrorHistory5 { get; set; }
        /// <summary>
        /// Each double spans four 16-bit registers and each float or uint32 spans two, so SumVolume
        /// at offset 0 covers registers 0–3. Enum casts are unchecked, so an undefined code becomes
        /// an unnamed enum value rather than an error. Direct data[x] reads throw
        /// IndexOutOfRangeException when an offset lies past the array end.
        /// </summary>
        public AsnInfoModel Parse(ushort[] data)
            => new()
            {
                SumVolume = ModbusRegisterHelper.RegisterToDouble(ref data, SumVolume),
                SumMass = ModbusRegisterHelper.RegisterToDouble(ref data, SumMass),
                CalibrationFactor = ModbusRegisterHelper.RegisterToDouble(ref data, CalibrationFactor),
                VolumeFlow = ModbusRegisterHelper.RegisterToFloat(ref data, VolumeFlow),
                MassFlow = ModbusRegisterHelper.RegisterToFloat(ref data, MassFlow),
                Density = ModbusRegisterHelper.RegisterToFloat(ref data, Density),
                Temperature = ModbusRegisterHelper.RegisterToFloat(ref data, Temperature),
                Pressure = ModbusRegisterHelper.RegisterToFloat(ref data, Pressure),
                CurrVolume = ModbusRegisterHelper.RegisterToFloat(ref data, CurrVolume),
                CurrMass = ModbusRegisterHelper.RegisterToFloat(ref data, CurrMass),
                CurrDose = ModbusRegisterHelper.RegisterToFloat(ref data, CurrDose),
                LastOperationNumber = ModbusRegisterHelper.RegisterToUInt32(ref data, LastOperationNumber),
                State = (AsnState)data[State],
                CurrentState = data[CurrentState],
                Source = (SourceControl)data[Source],
                Algorithm = data[Algorithm],
                OperationType = (TypeOfOperation)data[OperationType],
                NumberOfLastEvent = ModbusRegisterHelper.RegisterToUInt32(ref data, NumberOfLastEvent),
                ErrorCode = data[ErrorCode],
                ErrorHistory1 = data[ErrorHistory1],
                ErrorHistory2 = data[ErrorHistory2],
                ErrorHistory3 = data[ErrorHistory3],
                ErrorHistory4 = data[ErrorHistory4],
                ErrorHistory5 = data[ErrorHistory5]
            };
    }
}
