/*
 * Talks Modbus TCP to one device at a fixed endpoint and Modbus id, and reports each successful
 * exchange to the HubManager as a ModbusDiagnosticDto. Open builds a fresh TcpClient and master
 * every time, and Close drops them. Each request first passes BeforeCommunication, which refuses a
 * transport in Disconnect or ErrorConnect. On success the consecutive error count is reset; on
 * failure ErrorCommunication counts the error and may reconnect, and the exception is rethrown
 * wrapped in SakuraUnitException. Only the counter and the reconnect run under _syncObject; this
 * class does not serialise the requests themselves.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Modbus.Device;
using Sakura.Core.Common.Manager;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.UniversalFilling;
using Microsoft.Extensions.Logging;
using Sakura.Core.Unit.Common.Helpers;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    public class ModbusTCPTransport : IModbusTransport
    {
        /// <summary>
        /// The client is replaced on every Open and set to null by Close, together with _master.
        /// </summary>
        private TcpClient _tcpClient;
        private ModbusIpMaster _master;
        private TransportState _state;
        private readonly IPEndPoint _ipEndPoint;
        private readonly int _readTimeout;
        private readonly int _writeTimeout;
        private readonly byte _modbusId;
        /// <summary>
        /// The read function is fixed at construction. It decides ReadRegister and is the fallback
        /// for ReadRegisters, but ReadCoils does not use it.
        /// </summary>
        private readonly ModbusReadFunction _readFunction;
        private ushort _errorCounter; // Счетчик ошибок - при 3 ошибках подряд производим перезапуск modbus client'а
        private readonly object _syncObject;
        private readonly ILogger _logger;
        private readonly HubManager _hubManager;

        public ModbusTCPTransport(HubManager hubManager, byte modbusId, string ipAddress, int port, ModbusReadFunction readFunction, int readTimeout = 1000, int writeTimeout = 1000, ILogger logger = null)
        {
            _hubManager = hubManager;
            _logger = logger;
            // IPAddress.Parse accepts only a literal address, not a host name, and throws
            // FormatException on anything else.
            _ipEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
            // Timeouts are in milliseconds and become the TcpClient's receive and send timeouts in
            // Open.
            _readTimeout = readTimeout;
            _writeTimeout = writeTimeout;
            _modbusId = modbusId;
            _readFunction = readFunction;

            _state = TransportState.NoConnect;
            _errorCounter = 0;

            _syncObject = new object();
        }

        /// <summary>
        /// Открыть транспорт
        /// </summary>
        public void Open()
        {
            // Any state other than NoConnect and Disconnect still holds a client, including
            // ErrorConnect after a failed connect, so that client is closed before a new one is
            // made.
            if (_state != TransportState.NoConnect && _state != TransportState.Disconnect)
                Close();

            // A new client is created each time, because a closed TcpClient cannot be connected
            // again.
            _tcpClient = new TcpClient { ReceiveTimeout = _readTimeout, SendTimeout = _writeTimeout };
            _master = ModbusIpMaster.CreateIp(_tcpClient);
            _master.Transport.RetryOnOldResponseThreshold = 5;
            _state = TransportState.Connecting;

            try
            {
                // Connect blocks until the connection is made or fails. A failure is logged when a
                // logger was given and leaves ErrorConnect, so every request is refused until Open
                // is called again.
                _tcpClient.Connect(_ipEndPoint);
                _state = TransportState.Work;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Open tcp client");
                _state = TransportState.ErrorConnect;
            }
        }

        /// <summary>
        /// Закрыть транспорт
        /// </summary>
        public void Close()
        {
            // Closing twice, or before any Open, does nothing.
            if (_state == TransportState.Disconnect || _state == TransportState.NoConnect) return;
            
            _tcpClient.Close();
            // The references are dropped together with the change to Disconnect. That state makes
            // BeforeCommunication refuse requests before they reach the null master.
            _master = null;
            _tcpClient = null;
            _state = TransportState.Disconnect;
        }

        /// <summary>
        /// Состояние транспорта
        /// </summary>
        public TransportState GetState()
        {
            return _state;
        }

        #region Чтение
        /// <summary>
        /// Прочитать одиночный регистр
        /// </summary>
        /// <param name="addr">Адрес регистра</param>
        /// <returns>Данные</returns>
        public ushort ReadRegister(ushort addr)
        {
            // BeforeCommunication throws InvalidOperationException outside the try, so a refused
            // call is neither wrapped nor counted as an error.
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;
                // Only the constructor's function counts here: 0x03 reads one holding register and
                // anything else reads one input register. The first element of the result is
                // returned.
                var data = _readFunction == ModbusReadFunction.Function0x03 ? _master.ReadHoldingRegisters(_modbusId, addr, 1)[0] : _master.ReadInputRegisters(_modbusId, addr, 1)[0];

                // The diagnostic is emitted only on success and inside the try, so a failing Emit
                // is also counted as a communication error.
                _hubManager.Emit(new ModbusDiagnosticDto
                {
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId,
                    Address = addr,
                    NumberOfPoints = 1,
                    Response = new[] { data },
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "R"
                });

                // Clears the consecutive error count. After two failures and then this success,
                // the next failure counts as the first again.
                AfterCommunication();

                return data;
            }
            catch (Exception ex)
            {
                // The failure is counted, and a reconnect may happen, before the wrapped exception
                // reaches the caller.
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public ushort[] ReadRegisters(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;
                // The argument, or the constructor function when there is none, chooses: 0x03 reads
                // holding registers, anything else input registers. For example, a constructor
                // with 0x03 and an argument of 0x04 reads input registers.
                var data = (readFunction ?? _readFunction) == ModbusReadFunction.Function0x03 ? _master.ReadHoldingRegisters(_modbusId, addr, numberOfPoints) : _master.ReadInputRegisters(_modbusId, addr, numberOfPoints);

                _hubManager.Emit(new ModbusDiagnosticDto 
                { 
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId, 
                    Address = addr,
                    NumberOfPoints = numberOfPoints, 
                    Response = data,
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "R"
                });

                AfterCommunication();

                return data;
            }
            catch(Exception ex)
            {
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public bool[] ReadCoils(ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;
                // Only the argument chooses here: null or 0x01 reads coils, and any other value
                // reads discrete inputs through ReadInputs. The constructor's function is ignored.
                var data = readFunction == null || readFunction == ModbusReadFunction.Function0x01 ? _master.ReadCoils(_modbusId, addr, numberOfPoints) : _master.ReadInputs(_modbusId, addr, numberOfPoints);

                // Bits are reported as values 1 and 0, so false, true becomes 0, 1.
                _hubManager.Emit(new ModbusDiagnosticDto
                {
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId,
                    Address = addr,
                    NumberOfPoints = numberOfPoints,
                    Response = data.Select(u => u ? (ushort)1 : (ushort)0).ToArray(),
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "R"
                });

                AfterCommunication();

                return data;
            }
            catch (Exception ex)
            {
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }
        #endregion

        #region Запись
        /// <summary>
        /// Записать одиночный регистр
        /// </summary>
        /// <param name="addr">Адрес регистра</param>
        /// <param name="data">Данные</param>
        public void WriteRegister(ushort addr, ushort data)
        {
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;
                // A failed write emits no diagnostic; only the error count changes.
                _master.WriteSingleRegister(_modbusId, addr, data);

                _hubManager.Emit(new ModbusDiagnosticDto
                {
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId,
                    Address = addr,
                    NumberOfPoints = 1,
                    Response = new[] { data },
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "W"
                });

                AfterCommunication();
            }
            catch (Exception ex)
            {
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }

        /// <summary>
        /// Записать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="data">Данные</param>
        public void WriteRegisters(ushort addr, ushort[] data)
        {
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;
                // All registers go out as one multi-register request, and NumberOfPoints below is
                // the array length.
                _master.WriteMultipleRegisters(_modbusId, addr, data);

                _hubManager.Emit(new ModbusDiagnosticDto 
                { 
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId,
                    Address = addr,
                    NumberOfPoints = (ushort)data.Length, 
                    Response = data,
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "W"
                });

                AfterCommunication();
            }
            catch (Exception ex)
            {
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }
		        /// <summary>
        /// Записать группу регистров
        /// </summary>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="data">Данные</param>
        public void WriteRegisters(ushort addr, byte[] data)
        {
            BeforeCommunication();

            try
            {
                var start = DateTimeOffset.Now;

                // The bytes are converted once, so the request and the diagnostic carry the same
                // registers. NumberOfPoints counts registers, not bytes.
                var registers = ModbusRegisterHelper.GetRegistersFromBytes(data);

                _master.WriteMultipleRegisters(_modbusId, addr, registers);

                _hubManager.Emit(new ModbusDiagnosticDto 
                { 
                    Tag = _ipEndPoint.ToString(),
                    ModbusId = _modbusId,
                    Address = addr,
                    NumberOfPoints = (ushort)registers.Length, 
                    Response = registers,
                    StartTime = start,
                    EndTime = DateTimeOffset.Now,
                    Direction = "W"
                });

                AfterCommunication();
            }
            catch (Exception ex)
            {
                ErrorCommunication();
                throw new SakuraUnitException(ex);
            }
        }
        #endregion

        /// <summary>
        /// Проверка доступности транспорта для сообщения
        /// </summary>
        private void BeforeCommunication()
        {
            // NoConnect and Connecting pass this check; only Disconnect and ErrorConnect are
            // refused.
            if (_state == TransportState.Disconnect || _state == TransportState.ErrorConnect)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Обработка успешной транспортировки
        /// </summary>
        private void AfterCommunication()
        {
            lock (_syncObject)
            {
                // The reset runs under the same lock as ErrorCommunication, so a reset and an
                // increment do not overlap.
                _errorCounter = 0;
            }
        }

        /// <summary>
        /// Обработка ошибок при транспортировки
        /// </summary>
        private void ErrorCommunication()
        {
            // On the third consecutive error, the client is reconnected, also when the device has
            // dropped the socket. The count is not reset by the reconnect. From the seventh error
            // on, the state is ErrorConnect and calls are refused.
            lock (_syncObject)
            {
                // Only AfterCommunication clears this ushort counter. After the seventh error, an
                // explicit Open followed by one more failure sets ErrorConnect again, until a
                // success arrives.
                _errorCounter++;
               
                if (_errorCounter == 3)
                {
                    // Close followed by Open builds a new client. If that connect fails, Open
                    // leaves ErrorConnect and the next request is refused before it reaches this
                    // counter.
                    Close();
                    Open();
                }

                if (_errorCounter > 6)
                {
                    _state = TransportState.ErrorConnect;
                }
            }
        }
    }
}
