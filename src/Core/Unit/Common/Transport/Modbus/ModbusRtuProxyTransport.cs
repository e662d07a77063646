/*
 * Gives one device, identified by its Modbus id, an IModbusTransport view of a shared RTU serial
 * line. The constructor registers the proxy itself as the token with ModbusRtuManager and keeps
 * the shared transport it returns. Every read and write is forwarded to that transport with the
 * stored id. Close releases only this proxy's token, so the line stays open for other devices
 * until the last proxy closes.
 */
using System.IO.Ports;
using Sakura.Core.Common.Manager;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.UniversalFilling;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    public class ModbusRtuProxyTransport : IModbusTransport
    {
        private readonly ModbusRtuTransport _transport;
        private readonly string _portName;
        private readonly byte _modbusId;

        public ModbusRtuProxyTransport(HubManager hubManager, byte modbusId, string portName, int baudrate, Parity parity, int readTimeout, int writeTimeout)
        {
        
            _portName = portName;
            _modbusId = modbusId;
            _transport = ModbusRtuManager.GetInstance(hubManager, portName, baudrate, parity, this, readTimeout, writeTimeout);
        }

        public void Open()
        {
            // This opens the shared port; if another proxy already opened it, the call only sets
            // the shared state to Work.
            _transport.Open();
        }

        public void Close()
        {
            ModbusRtuManager.FreeInstance(_portName, this);
        }

        public TransportState GetState()
        {
            return _transport.GetState();
        }

        #region Чтение
        /// <inheritdoc />
        public ushort ReadRegister(ushort addr)
        {
            // A single register is always read as a holding register; this call offers no choice
            // of read function.
            return _transport.ReadRegister(_modbusId, addr);
        }

        /// <inheritdoc />
        public ushort[] ReadRegisters(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            return _transport.ReadRegisters(_modbusId, addr, numberOfPoints, readFunction);
        }

        /// <inheritdoc />
        public bool[] ReadCoils(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            return _transport.ReadCoils(_modbusId, addr, numberOfPoints, readFunction);
        }
        #endregion

        #region Запись

        /// <inheritdoc />
        public void WriteRegister(ushort addr, ushort data)
        {
            _transport.WriteRegister(_modbusId, addr, data);
        }

        /// <inheritdoc />
        public void WriteRegisters(ushort addr, ushort[] data)
        {
            _transport.WriteRegisters(_modbusId, addr, data);
        }

        /// <inheritdoc />
        public void WriteRegisters(ushort addr, byte[] data)
        {
            // The bytes are turned into registers by ModbusRegisterHelper and sent as one
            // multi-register write.
            WriteRegisters(addr, ModbusRegisterHelper.GetRegistersFromBytes(data));
        }
        #endregion
    }
}
