/*
 * Turns the raw Modbus register block for one filling operation into a BaseFillingModel. Each
 * ushort property is the index in the register array where its field starts. Parse reads
 * multi-register values through ModbusRegisterHelper and single-register values directly. It casts
 * codes to enums and uses AsnEntityMeta to turn the algorithm number into a label. The end
 * counters are not read from registers; each is the start counter plus the amount delivered.
 */
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;
using System;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    public class AsnOperationInfoMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Номер операции
        /// </summary>
        public ushort NumberOfOperation { get; set; }
        /// <summary>
        ///     Добавочная операция
        /// </summary>
        public ushort AdditiveOperation { get; set; }
        /// <summary>
        ///     Регистры времени начала операции
        /// </summary>
        public ushort TimeStart { get; set; }
        /// <summary>
        ///     Регистры времени конца операции
        /// </summary>
        public ushort TimeFinish { get; set; }
        /// <summary>
        ///     Сумматор объема начала операции
        /// </summary>
        public ushort StartSumVolume { get; set; }
        /// <summary>
        ///     Сумматор массы начала операции
        /// </summary>
        public ushort StartSumMass { get; set; }
        /// <summary>
        ///     Доза
        /// </summary>
        public ushort Dose { get; set; }
        /// <summary>
        ///     Объем
        /// </summary>
        public ushort Volume { get; set; }
        /// <summary>
        ///     Масса
        /// </summary>
        public ushort Mass { get; set; }
        /// <summary>
        ///     Средняя температура
        /// </summary>
        public ushort MeanTemperature { get; set; }
        /// <summary>
        ///     Последняя температура
        /// </summary>
        public ushort LastTemperature { get; set; }
        /// <summary>
        ///     Средняя плотность
        /// </summary>
        public ushort MeanDensity { get; set; }
        /// <summary>
        ///     Последняя плотность
        /// </summary>
        public ushort LastDensity { get; set; }
        /// <summary>
        ///     Номер ТЗК
        /// </summary>
        public ushort UnitNumber { get; set; }
        /// <summary>
        ///     Тип операции
        /// </summary>
        public ushort TypeOfOperation { get; set; }
        /// <summary>
        ///     Доп. Признаки
        /// </summary>
        public ushort OptionalAttributes { get; set; }
        /// <summary>
        ///     Источник
        /// </summary>
        public ushort Source { get; set; }
        /// <summary>
        ///     Алгоритм
        /// </summary>
        public ushort Algorithm { get; set; }
        /// <summary>
        ///     Контрольная сумма
        /// </summary>
        public ushort CheckSum { get; set; }
        /// <summary>
        /// The data array must reach every configured index, because a direct read past its end
        /// throws IndexOutOfRangeException. meta and meta.Algorithms must be non-null. The enum
        /// casts do not check their values, so an undefined code is kept as a plain number instead
        /// of failing.
        /// </summary>
        public BaseFillingModel Parse(ushort[] data, AsnEntityMeta meta)
        {
            // The start counters, volume and mass are read once before the object is built,
            // because each is used twice: once as its own field and once in an end-counter sum.
            var startSumVolume = ModbusRegisterHelper.RegisterToDouble(ref data, StartSumVolume);
            var startSumMass = ModbusRegisterHelper.RegisterToDouble(ref data, StartSumMass);
            // Volume and mass are floats; adding one to a double counter widens it to double.
            var volume = ModbusRegisterHelper.RegisterToFloat(ref data, Volume);
            var mass = ModbusRegisterHelper.RegisterToFloat(ref data, Mass);
            // Example: StartVolumeCounter 1200.5 plus Volume 30.25 gives EndVolumeCounter 1230.75.
            // For the algorithm label with three configured algorithms, raw value 2 returns
            // Algorithms[2].Label, and raw value 3 or higher returns null instead of throwing.
            return new BaseFillingModel()
            {
                NumberOperation = ModbusRegisterHelper.RegisterToUInt32(ref data, NumberOfOperation),
                AdditiveOperation = ModbusRegisterHelper.RegisterToUInt32(ref data, AdditiveOperation),
                StartTime = ModbusRegisterHelper.RegisterToDateTime(ref data, TimeStart),
                EndTime = ModbusRegisterHelper.RegisterToDateTime(ref data, TimeFinish),
                StartVolumeCounter = startSumVolume,
                StartMassCounter = startSumMass,
                EndVolumeCounter = startSumVolume + volume,
                EndMassCounter = startSumMass + mass,
                Dose = ModbusRegisterHelper.RegisterToFloat(ref data, Dose),
                Volume = volume, Mass = mass,
                MeanTemperature = ModbusRegisterHelper.RegisterToFloat(ref data, MeanTemperature),
                Temperature = ModbusRegisterHelper.RegisterToFloat(ref data, LastTemperature),
                MeanDensity = ModbusRegisterHelper.RegisterToFloat(ref data, MeanDensity),
                Density = ModbusRegisterHelper.RegisterToFloat(ref data, LastDensity),
                NumberOfTZK = data[UnitNumber],
                Type = (TypeOfOperation)data[TypeOfOperation],
                OptionalAttributes = data[OptionalAttributes],
                Source = (ControlSource)data[Source],
                Algorithm = meta.Algorithms.Count > data[Algorithm] ? meta.Algorithms[data[Algorithm]].Label : null,
                CheckSum = data[CheckSum]
            };
        }
    }
}
