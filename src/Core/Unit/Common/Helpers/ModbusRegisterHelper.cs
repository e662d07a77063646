using System;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Core.Unit.Common.Helpers
{
    /// <summary>
    /// Conversions between Modbus registers and values. The byte order is the one the rest of the
    /// code writes with BitConverter: register i holds bytes 2i (low) and 2i+1 (high), and a value
    /// of several registers starts with its low word.
    /// </summary>
    public static class ModbusRegisterHelper
    {
        private static byte[] GetBytes(ref ushort[] data, ushort offset, int count)
        {
            var bytes = new byte[count * 2];
            Buffer.BlockCopy(data, offset * 2, bytes, 0, bytes.Length);
            return bytes;
        }

        public static ushort[] GetRegistersFromBytes(byte[] data)
        {
            var registers = new ushort[(data.Length + 1) / 2];
            Buffer.BlockCopy(data, 0, registers, 0, data.Length);
            return registers;
        }

        public static ushort[] GetRegistersFrom(float value)
        {
            return GetRegistersFromBytes(BitConverter.GetBytes(value));
        }

        public static uint RegisterToUInt32(ref ushort[] data, ushort offset)
        {
            return BitConverter.ToUInt32(GetBytes(ref data, offset, 2));
        }

        public static ulong RegisterToUInt64(ref ushort[] data, ushort offset)
        {
            return BitConverter.ToUInt64(GetBytes(ref data, offset, 4));
        }

        public static float RegisterToFloat(ref ushort[] data, ushort offset)
        {
            return BitConverter.ToSingle(GetBytes(ref data, offset, 2));
        }

        public static double RegisterToDouble(ref ushort[] data, ushort offset)
        {
            return BitConverter.ToDouble(GetBytes(ref data, offset, 4));
        }

        /// <summary>
        /// Seconds since 1970 in local wall time, as the unit's clock sync writes them.
        /// </summary>
        public static DateTime RegisterToDateTime(ref ushort[] data, ushort offset)
        {
            return new DateTime(1970, 1, 1).AddSeconds(RegisterToUInt32(ref data, offset));
        }

        /// <summary>
        /// The value of an attribute by its storage type; a type with no register layout gives null.
        /// </summary>
        public static object RegisterToFieldType(ref ushort[] data, ushort offset, ConfigurationFieldTypeEnum type)
        {
            return type switch
            {
                ConfigurationFieldTypeEnum.Float8 => RegisterToDouble(ref data, offset),
                ConfigurationFieldTypeEnum.Float4 => RegisterToFloat(ref data, offset),
                ConfigurationFieldTypeEnum.ImpulseCalibrationFactor => RegisterToFloat(ref data, offset),
                ConfigurationFieldTypeEnum.UInt8 => RegisterToUInt64(ref data, offset),
                ConfigurationFieldTypeEnum.Int8 => (long)RegisterToUInt64(ref data, offset),
                ConfigurationFieldTypeEnum.UInt4 => RegisterToUInt32(ref data, offset),
                ConfigurationFieldTypeEnum.Int4 => (int)RegisterToUInt32(ref data, offset),
                ConfigurationFieldTypeEnum.UInt2 => data[offset],
                ConfigurationFieldTypeEnum.Int2 => (short)data[offset],
                ConfigurationFieldTypeEnum.Enum => data[offset],
                ConfigurationFieldTypeEnum.BitField => data[offset],
                _ => null
            };
        }
    }
}
