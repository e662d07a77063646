/*
 * Keeps one serial port and one RTU transport per port name, so several users can reach different
 * devices on the same line. GetInstance creates the port and transport on the first request for a
 * name and records the caller's token. Later requests for that name add their token and get the
 * same transport. FreeInstance removes a token, and once no token is left it closes the port and
 * forgets the entry. Both methods run under one static lock, so creation and release never
 * interleave.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System;
using Sakura.Core.Common.Manager;

namespace Sakura.Core.Unit.Common.Transport.Modbus
{
    /// <summary>
    /// One registry entry: the port, the transport built on that same port object, and the tokens
    /// of its current users.
    /// </summary>
    public class InstanceItem
    {
        public SerialPort Port { get; set; }
        public ModbusRtuTransport Transport { get; set; }
        public List<object> Tokens { get; set; }
    }
    public static class ModbusRtuManager
    {
        /// <summary>
        /// The dictionary uses the default ordinal comparer, so names that differ only in case get
        /// separate ports.
        /// </summary>
        static private readonly Dictionary<string, InstanceItem> Instances = new Dictionary<string, InstanceItem>();
        static private readonly object SyncObject = new object();

        /// <summary>
        /// Получить транспорт по порту и скорости
        /// </summary>
        /// <param name="hubManager"></param>
        /// <param name="portName">Порт</param>
        /// <param name="baudrate">Скорость</param>
        /// <param name="parity">Четность</param>
        /// <param name="readTimeout"></param>
        /// <param name="writeTimeout"></param>
        /// <param name="token">Токен, по которому предоставляется доступ</param>
        public static ModbusRtuTransport GetInstance(HubManager hubManager, string portName, int baudrate, Parity parity, object token, int readTimeout = 1000, int writeTimeout = 1000)
        {
            if (string.IsNullOrEmpty(portName))
                return null;

            lock (SyncObject)
            {
                // An existing entry is reused as it is. The baud rate, parity, timeouts and hub
                // manager of this call are ignored, and the port keeps the settings of the first
                // call.
                if (Instances.ContainsKey(portName))
                {
                    Instances[portName].Tokens.Add(token);
                    return Instances[portName].Transport;
                }

                // The port is created closed and is opened later through the transport's Open.
                var serialPort = CreateSerialPort(portName, baudrate, parity, readTimeout, writeTimeout);
                var transport = new ModbusRtuTransport(hubManager, serialPort);
                Instances.Add(portName, new InstanceItem { Port = serialPort, Transport = transport, Tokens = new List<object> { token } });

                return transport;
            }
        }

        /// <summary>
        /// Освободить порт
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="token"></param>
        public static void FreeInstance(string portName, object token)
        {
            lock (SyncObject)
            {
                if (Instances.ContainsKey(portName))
                {
                    var instance = Instances[portName];
                    // Remove takes out one occurrence, so a token added twice needs two releases.
                    // An unknown token changes nothing.
                    instance.Tokens.Remove(token);
                    if (instance.Tokens.Count == 0)
                    {
                        try
                        {
                            // A failed close is only written to the console. The entry is removed
                            // anyway, so the next GetInstance builds a fresh port.
                            Instances[portName].Port.Close();
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine(ex);
                        }
                        
                        Instances.Remove(portName);
                    }
                }
            }
        }

        /// <summary>
        /// Stop bits are fixed at one; data bits and handshake keep the SerialPort defaults.
        /// </summary>
        private static SerialPort CreateSerialPort(string portName, int baudrate, Parity parity, int readTimeout, int writeTimeout)
        {
            return new SerialPort(portName)
            {
                BaudRate = baudrate,
                Parity = parity,
                StopBits = StopBits.One,
                ReadTimeout = readTimeout,
                WriteTimeout = writeTimeout
            };
        }
    }
}
