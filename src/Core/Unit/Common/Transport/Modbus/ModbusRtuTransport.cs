/*
 * Drives a Modbus RTU master over one serial port that several device proxies may share, and
 * reports each exchange to the HubManager as a ModbusDiagnosticDto. All bus traffic runs under
 * _syncObject, so only one request is on the line at a time. Writes get priority: a writer raises
 * _numWriterCommand before it waits for the lock, and a reader that takes the lock while that
 * count is above zero releases it and retries. Every request, whether it succeeds or fails, emits
 * one diagnostic from a finally block, and library errors are rethrown wrapped in
 * SakuraUnitException. Open must be called before any request, because the port starts closed.
 */
using System;
using System.Linq;
using System.IO.Ports;
using Modbus.Device;
using Modbus.Serial;
using System.Threading;
using Sakura.Core.Common.Manager;
using Sakura.Core.Unit.Common.Exceptions;
using Sakura.Core.Unit.UniversalFilling;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    public class ModbusRtuTransport : ITransport
    {
        /// <summary>
        /// Counts the writes that are waiting for or holding the lock. It is changed only through
        /// Interlocked in the write methods and is checked by readers under the lock.
        /// </summary>
        private int _numWriterCommand;
        private readonly object _syncObject = new object();
        private readonly SerialPort _port;
        private readonly IModbusSerialMaster _master;
        /// <summary>
        /// Holds the last known state; GetState may lower Work to ErrorConnect when it finds the
        /// port closed.
        /// </summary>
        private TransportState _state;
        private readonly HubManager _hubManager;
        
        public ModbusRtuTransport(HubManager hubManager, SerialPort serialPort)
        {
            _hubManager = hubManager;
            _port = serialPort;    
            // The master is built over an adapter on the same port object that ModbusRtuManager
            // holds, so a close done by the manager also cuts this master off.
            _master = ModbusSerialMaster.CreateRtu(new SerialPortAdapter(_port));
            _state = TransportState.NoConnect;
           
            _numWriterCommand = 0;
        }

        /// <summary>
        /// Открыть транспорт
        /// </summary>
        public void Open()
        {
            lock (_syncObject)
            {
                // Connecting is set only while _port.Open runs. If opening fails, the error is
                // written to the console and the state becomes ErrorConnect; nothing is thrown.
                if (!_port.IsOpen)
                {
                    _state = TransportState.Connecting;
                    
                    try
                    {
                        _port.Open();
                        _state = TransportState.Work;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                        _state = TransportState.ErrorConnect;
                    }
                }
                else
                {
                    _state = TransportState.Work;
                }
            }
        }

        /// <summary>
        /// Закрыть транспорт
        /// </summary>
        public void Close()
        {
            // Closing here closes the shared port for every device using this transport.
            // ModbusRtuManager closes the port directly instead of calling this method, so after a
            // release the state is corrected only by GetState.
            _port.Close();
            _state = TransportState.Disconnect;
        }

        /// <summary>
        /// Состояние транспорта
        /// </summary>
        public TransportState GetState()
        {
            // A stored Work is checked against the real port. If the port was closed elsewhere,
            // the state drops to ErrorConnect and stays there until Open succeeds again. Any other
            // state is returned as stored.
            if (_state == TransportState.Work)
            {
                if (!_port.IsOpen)
                    _state = TransportState.ErrorConnect;
                else
                    return TransportState.Work;
            }

            return _state;
        }

         #region Чтение
        /// <summary>
        /// Прочитать одиночный регистр
        /// </summary>
        /// <param name="modbusId">Modbus ID</param>
        /// <param name="addr">Адрес регистра</param>
        /// <returns>Данные</returns>
        public ushort ReadRegister(byte modbusId, ushort addr)
        {
            // Loops until it holds the lock at a moment when no write is pending. Each
            // unsuccessful attempt releases the lock and yields with Thread.Sleep(0) before trying
            // again.
            while (true)
            {
               
                lock (_syncObject)
                {
                    if (_numWriterCommand == 0)
                    {
                        var start = DateTimeOffset.Now;
                        // The value is nullable so the diagnostic can show a failed read: if
                        // ReadHoldingRegisters throws, data stays null and Response is reported as
                        // null.
                        ushort? data = null;
                        try
                        {
                            data = _master.ReadHoldingRegisters(modbusId, addr, 1)[0];
                            return data.Value;
                        }
                        catch (Exception ex)
                        {
                            // The original exception is wrapped, and the finally block below still
                            // emits the diagnostic before the exception leaves the method.
                            throw new SakuraUnitException(ex);
                        }
                        finally
                        {
                            // This runs after the return value is taken and also after a failure,
                            // so each attempt produces one diagnostic with Direction R.
                            _hubManager.Emit(new ModbusDiagnosticDto
                            {
                                Tag = _port.PortName,
                                ModbusId = modbusId,
                                Address = addr,
                                NumberOfPoints = 1,
                                Response = data == null ? null : new[] { data.Value },
                                StartTime = start,
                                EndTime = DateTimeOffset.Now,
                                Direction = "R"
                            });
                        }
                    }
                }

                // Reached only when a write was pending. The lock is already released at this
                // point, so the writer can take it.
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="modbusId">Modbus ID</param>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public ushort[] ReadRegisters(byte modbusId, ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            while (true)
            {
                lock (_syncObject)
                {
                    if (_numWriterCommand == 0)
                    {
                        var start = DateTimeOffset.Now;
                        ushort[] data = null;

                        try
                        {
                            // A null or 0x03 function reads holding registers, and any other value
                            // reads input registers. For example, Function0x03 with addr 10 and 4
                            // points reads holding registers 10 to 13.
                            data = readFunction == null || readFunction == ModbusReadFunction.Function0x03 ? _master.ReadHoldingRegisters(modbusId, addr, numberOfPoints) : _master.ReadInputRegisters(modbusId, addr, numberOfPoints);
                            return data;
                        }
                        catch (Exception ex)
                        {
                            throw new SakuraUnitException(ex);
                        }
                        finally
                        {
                            // Response is the returned array itself, or null when the read failed.
                            _hubManager.Emit(new ModbusDiagnosticDto
                            {
                                Tag = _port.PortName,
                                ModbusId = modbusId,
                                Address = addr,
                                NumberOfPoints = numberOfPoints,
                                Response = data,
                                StartTime = start,
                                EndTime = DateTimeOffset.Now,
                                Direction = "R"
                            });
                        }
                    }
                }
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Прочитать группу регистров
        /// </summary>
        /// <param name="modbusId">Modbus ID</param>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="numberOfPoints">Количество</param>
        /// <returns>Данные</returns>
        public bool[] ReadCoils(byte modbusId, ushort addr, ushort numberOfPoints, ModbusReadFunction? readFunction = null)
        {
            while (true)
            {
                lock (_syncObject)
                {
                    if (_numWriterCommand == 0)
                    {
                        var start = DateTimeOffset.Now;
                        bool[] data = null;
                        try
                        {
                            // A null or 0x01 function reads coils, and any other value reads
                            // discrete inputs through ReadInputs.
                            data = readFunction == null || readFunction == ModbusReadFunction.Function0x01 ? _master.ReadCoils(modbusId, addr, numberOfPoints) : _master.ReadInputs(modbusId, addr, numberOfPoints);
                            return data;
                        }
                        catch (Exception ex)
                        {
                            throw new SakuraUnitException(ex);
                        }
                        finally
                        {
                            // Bits are reported as ushort values 1 and 0, so true, false, true
                            // becomes 1, 0, 1. A failed read reports null.
                            _hubManager.Emit(new ModbusDiagnosticDto
                            {
                                Tag = _port.PortName,
                                ModbusId = modbusId,
                                Address = addr,
                                NumberOfPoints = numberOfPoints,
                                Response = data?.Select(u => u ? (ushort)1 : (ushort)0).ToArray(),
                                StartTime = start,
                                EndTime = DateTimeOffset.Now,
                                Direction = "R"
                            });
                        }
                    }
                }
                Thread.Sleep(0);
            }
        }
        #endregion

        #region Запись
        /// <summary>
        /// Записать одиночный регистр
        /// </summary>
        /// <param name="modbusId">Modbus ID</param>
        /// <param name="addr">Адрес регистра</param>
        /// <param name="data">Данные</param>
        public void WriteRegister(byte modbusId, ushort addr, ushort data)
        {
            try
            {
                // The count is raised before waiting for the lock, so readers that get the lock in
                // the meantime see a pending write and step back. Writes themselves never check
                // the count.
                Interlocked.Increment(ref _numWriterCommand);
                lock (_syncObject)
                {
                    var start = DateTime.Now;
                    try
                    {
                        _master.WriteSingleRegister(modbusId, addr, data);
                    }
                    catch (Exception ex)
                    {
                        // The exception is wrapped as in the reads, and the written value is still
                        // emitted below even when the write failed.
                        throw new SakuraUnitException(ex);
                    }
                    finally
                    {
                        _hubManager.Emit(new ModbusDiagnosticDto
                        {
                            Tag = _port.PortName,
                            ModbusId = modbusId,
                            Address = addr,
                            NumberOfPoints = 1,
                            Response = new[] { data },
                            StartTime = start,
                            EndTime = DateTimeOffset.Now,
                            Direction = "W"
                        });
                    }
                }
            }
            finally
            {
                // The outer finally undoes the increment on every path, including a failed write,
                // so readers are not held back for good.
                Interlocked.Decrement(ref _numWriterCommand);
            }
        }

        /// <summary>
        /// Записать группу регистров
        /// </summary>
        /// <param name="modbusId">Modbus ID</param>
        /// <param name="addr">Стартовый адрес</param>
        /// <param name="data">Данные</param>
        public void WriteRegisters(byte modbusId, ushort addr, ushort[] data)
        {
            try
            {
                // Follows the same writer-priority steps as WriteRegister.
                Interlocked.Increment(ref _numWriterCommand);

                lock (_syncObject)
                {
                    var start = DateTime.Now;
                    try
                    {
                        // The whole array goes out as one multi-register request starting at addr.
                        _master.WriteMultipleRegisters(modbusId, addr, data);
                    }
                    catch (Exception ex)
                    {
                        throw new SakuraUnitException(ex);
                    }
                    finally
                    {
                        // NumberOfPoints is the array length, and Response repeats the values sent
                        // rather than a reply from the device.
                        _hubManager.Emit(new ModbusDiagnosticDto
                        {
                            Tag = _port.PortName,
                            ModbusId = modbusId,
                            Address = addr,
                            NumberOfPoints = (ushort)data.Length,
                            Response = data,
                            StartTime = start,
                            EndTime = DateTimeOffset.Now,
                            Direction = "W"
                        });
                    }

                }
            }
            finally
            {
                Interlocked.Decrement(ref _numWriterCommand);
            }
        }
        #endregion

 
    }
}
