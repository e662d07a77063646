/*
 * Maps the register layout of one completed additive operation and parses a register block into an
 * AdditiveOperationInfoModel. Properties hold register indices. Parse reads counters, times, doses
 * and measurements at those indices, and derives the end totals itself instead of reading them.
 */
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Entity.Additive.Enums;
using Sakura.Core.Entity.Additive.Models;

namespace Sakura.Core.Entity.Additive.MappingTable
{
    /// <summary>
    /// Таблица свойств, связанных с операцией
    /// </summary>
    public class AdditiveOperationInfoMappingTable : ModbusMappingTable
    {
        /// <summary>
        /// Index of the operation number, which is read through the helper as UInt32; TimeStart and
        /// TimeFinish go through RegisterToDateTime.
        /// </summary>
        public ushort NumberOfOperation { get; set; }
        public ushort NumberOfDispenser { get; set; }
        public ushort TimeStart { get; set; }
        public ushort TimeFinish { get; set; }
        public ushort StartSumVolume { get; set; }
        public ushort StartSumMass { get; set; }
        public ushort Dose { get; set; }
        public ushort Volume { get; set; }
        public ushort Mass { get; set; }
        public ushort MeanTemperature { get; set; }
        public ushort LastTemperature { get; set; }
        public ushort MeanDensity { get; set; }
        public ushort LastDensity { get; set; }
        public ushort UnitNumber { get; set; }
        public ushort Mode { get; set; }
        public ushort Source { get; set; }
        /// <summary>
        /// Index of the checksum register, whose value is copied into the model as read.
        /// </summary>
        public ushort CheckSum { get; set; }

        /// <summary>
        /// End totals come from arithmetic: a start sum volume of 1000.0 plus a delivered volume of
        /// 25.5 gives an EndSumVolume of 1025.5, and mass works the same way. Mode is cast to its
        /// enum, while Source, the dispenser number, the unit number and CheckSum are copied as raw
        /// register values.
        /// </summary>
        public AdditiveOperationInfoModel Parse(ushort[] data)
        {
            // These four are read before the object is built because each is used twice: once
            // stored as is and once in an end total.
            var startSumVolume = ModbusRegisterHelper.RegisterToDouble(ref data, StartSumVolume);
            var startSumMass = ModbusRegisterHelper.RegisterToDouble(ref data, StartSumMass);
            var volume = ModbusRegisterHelper.RegisterToFloat(ref data, Volume);
            var mass = ModbusRegisterHelper.RegisterToFloat(ref data, Mass);

            return new()
            {
                NumberOfOperation = ModbusRegisterHelper.RegisterToUInt32(ref data, NumberOfOperation),
                NumberOfDispenser = data[NumberOfDispenser],
                TimeStart = ModbusRegisterHelper.RegisterToDateTime(ref data, TimeStart),
                TimeFinish = ModbusRegisterHelper.RegisterToDateTime(ref data, TimeFinish),
                StartSumVolume = startSumVolume,
                EndSumVolume = startSumVolume + volume,
                StartSumMass = startSumMass,
                EndSumMass = startSumMass + mass,
                Dose = ModbusRegisterHelper.RegisterToFloat(ref data, Dose),
                Volume = volume,
                Mass = mass,
                MeanTemperature = ModbusRegisterHelper.RegisterToFloat(ref data, MeanTemperature),
                LastTemperature = ModbusRegisterHelper.RegisterToFloat(ref data, LastTemperature),
                MeanDensity = ModbusRegisterHelper.RegisterToFloat(ref data, MeanDensity),
                LastDensity = ModbusRegisterHelper.RegisterToFloat(ref data, LastDensity),
                UnitNumber = data[UnitNumber],
                Mode = (AdditiveModeEnum)data[Mode],
                Source = data[Source],
                CheckSum = data[CheckSum]
            };
        }
    }
}
