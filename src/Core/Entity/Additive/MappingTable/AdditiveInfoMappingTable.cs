/*
 * Describes where each additive status value sits in a block of Modbus registers and turns such a
 * block into an AdditiveInfoModel. Each property holds an index into the register array, not a
 * value. Parse reads at those indices: it casts single registers for the state and mode fields and
 * passes wider values to ModbusRegisterHelper.
 */
using Sakura.Core.Entity.Common;
using Sakura.Core.Entity.Additive.Enums;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Entity.Additive.Models;

namespace Sakura.Core.Entity.Additive.MappingTable
{
    /// <summary>
    /// Таблица свойств
    /// </summary>
    public class AdditiveInfoMappingTable : ModbusMappingTable
    {
        /// <summary>
        /// Register index of the state code, read by Parse as data[State]; every property below is
        /// an index used the same way.
        /// </summary>
        public ushort State { get; set; }
        public ushort CurrentState { get; set; }
        public ushort Mode { get; set; }
        public ushort Source { get; set; }
        public ushort CurrentErrorCode { get; set; }
        public ushort LastErrorCode { get; set; }
        public ushort LastOperationNumber { get; set; }
        public ushort LastEventNumber { get; set; }
        public ushort CurrDose { get; set; }
        public ushort CurrSetSpeed { get; set; }
        public ushort CurrConcentration { get; set; }
        public ushort VirtualVolume { get; set; }
        public ushort CurrVolume { get; set; }
        public ushort CurrMass { get; set; }
        public ushort SumVolume { get; set; }
        public ushort SumMass { get; set; }
        public ushort VolumeFlow { get; set; }
        public ushort MassFlow { get; set; }
        public ushort Density { get; set; }
        public ushort Temperature { get; set; }
        public ushort CalibrationFactor { get; set; }

        /// <summary>
        /// State, Mode and Source are cast to their enums, CurrentState and both error codes stay
        /// raw, and the rest go through the helper as UInt32, float or double. For example, with
        /// State set to 3 and data[3] equal to 2, the model's State is (AdditiveStateEnum)2. An
        /// enum cast does not fail on an undefined code, but a direct read past the end of data
        /// throws IndexOutOfRangeException.
        /// </summary>
        public AdditiveInfoModel Parse(ushort[] data)
        {
            return new()
            {
                State = (AdditiveStateEnum)data[State],
                CurrentState = data[CurrentState],
                Mode = (AdditiveModeEnum)data[Mode],
                Source = (AdditiveSourceEnum)data[Source],
                CurrentErrorCode = data[CurrentErrorCode],
                LastErrorCode = data[LastErrorCode],
                LastOperationNumber = ModbusRegisterHelper.RegisterToUInt32(ref data, LastOperationNumber),
                LastEventNumber = ModbusRegisterHelper.RegisterToUInt32(ref data, LastEventNumber),
                CurrDose = ModbusRegisterHelper.RegisterToFloat(ref data, CurrDose),
                CurrSetSpeed = ModbusRegisterHelper.RegisterToFloat(ref data, CurrSetSpeed),
                CurrConcentration = ModbusRegisterHelper.RegisterToFloat(ref data, CurrConcentration),
                VirtualVolume = ModbusRegisterHelper.RegisterToFloat(ref data, VirtualVolume),
                CurrVolume = ModbusRegisterHelper.RegisterToFloat(ref data, CurrVolume),
                CurrMass = ModbusRegisterHelper.RegisterToFloat(ref data, CurrMass),
                SumVolume = ModbusRegisterHelper.RegisterToDouble(ref data, SumVolume),
                SumMass = ModbusRegisterHelper.RegisterToDouble(ref data, SumMass),
                VolumeFlow = ModbusRegisterHelper.RegisterToFloat(ref data, VolumeFlow),
                MassFlow = ModbusRegisterHelper.RegisterToFloat(ref data, MassFlow),
                Density = ModbusRegisterHelper.RegisterToFloat(ref data, Density),
                Temperature = ModbusRegisterHelper.RegisterToFloat(ref data, Temperature),
                CalibrationFactor = ModbusRegisterHelper.RegisterToFloat(ref data, CalibrationFactor)
            };
        }
    }
}
