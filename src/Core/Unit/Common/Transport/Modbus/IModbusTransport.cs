/*
 * Extends ITransport with Modbus register writes and with register and coil reads addressed by
 * ushort; block writes accept either ushort words or raw bytes.
 */
using Sakura.Core.Unit.UniversalFilling;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
	public interface IModbusTransport : ITransport
	{
		void WriteRegister(ushort addr, ushort data);

		void WriteRegisters(ushort addr, ushort[] data);
		
		void WriteRegisters(ushort addr, byte[] data);
		
		ushort ReadRegister(ushort addr);
		
		/// <summary>
		/// readFunction is optional and defaults to null here and in ReadCoils.
		/// </summary>
		ushort[] ReadRegisters(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null);
		
		bool[] ReadCoils(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null);
	}
}
