/*
 * Exposes each active Modbus integration as a slave over TCP, RTU or ASCII, and copies entity
 * values into its registers. Setup starts the stored integrations, Updated starts, restarts or
 * stops one as its record changes, and WriteData fills registers. All of these share the tracked
 * list under one lock, so a write never meets a half-built or closing slave. Starts, stops and
 * failures are recorded as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Modbus.Data;
using Modbus.Device;
using Modbus.IO;
using Modbus.Serial;
using Newtonsoft.Json;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Managers;

public class IntegrationModbusManager : IDisposable
{
    private readonly EventManager _eventManager;
    private readonly ILogger<IntegrationModbusManager> _logger;
    /// <summary>
    /// Holds one entry per running slave; an integration whose start failed or whose map is empty
    /// has no entry.
    /// </summary>
    private readonly List<ItemMeta> _metaItems;

    /// <summary>
    /// Guards the tracked list; the private Add and Remove rely on their callers already holding
    /// it.
    /// </summary>
    private readonly Object _syncObject = new();

    public IntegrationModbusManager(EventManager eventManager, ILogger<IntegrationModbusManager> logger)
    {
        _eventManager = eventManager;
        _logger = logger;

        _metaItems = new List<ItemMeta>();
    }

    /// <summary>
    /// Keeps the slave together with the port it owns, so Remove and Dispose can release both.
    /// </summary>
    private class ItemMeta
    {
        public IntegrationModel Item { get; set; }

        public IntegrationModbusModel Config { get; set; }

        // Tcp
        public TcpListener TcpListener { get; set; }

        // Rtu, Ascii
        public System.IO.Ports.SerialPort SerialPort { get; set; }

        public ModbusSlave ModbusSlave { get; set; }
        public Task Task { get; set; }
    }

    public void Setup(IEnumerable<IntegrationModel> items)
    {
        lock (_syncObject)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }

    /// <summary>
    /// An active, undeleted record that is not tracked is started. An inactive or deleted record is
    /// stopped, which does nothing when it is not tracked. Otherwise the record is stopped and
    /// started again, so it picks up its new config after its port has been freed.
    /// </summary>
    public void Updated(IntegrationModel item)
    {
        lock (_syncObject)
        {
            var existItem = _metaItems.FirstOrDefault(u => u.Item.Id == item.Id);
            if (item.IsActual && item.Deleted == null && existItem == null)
            {
                Add(item);
                return;
            }

            if (!item.IsActual || item.Deleted != null)
            {
                Remove(item);
                return;
            }

            Remove(item);
            Add(item);
        }
    }

    /// <summary>
    /// Only slaves whose map names the entity get the data, and every map entry for that entity
    /// gets the whole array.
    /// </summary>
    public void WriteData(int entityId, ushort[] data)
    {
        lock (_syncObject)
        {
            var items = _metaItems.Where(u => u.Config.Map.Any(v => v.EntityId == entityId)).ToList();
            if (!items.Any())
            {
                return;
            }

            foreach (var item in items)
            {
                // A TCP slave with no connected master is skipped; serial slaves are always
                // written.
                if (item.ModbusSlave is ModbusTcpSlave { Masters.Count: 0 })
                {
                    continue;
                }

                var mapItems = item.Config.Map.Where(u => u.EntityId == entityId);
                foreach (var mapItem in mapItems)
                {
                    // Any memory type other than HoldingRegister goes to the input registers.
                    var memoryData = mapItem.MemoryType == IntegrationModbusMemoryType.HoldingRegister
                        ? item.ModbusSlave.DataStore.HoldingRegisters
                        : item.ModbusSlave.DataStore.InputRegisters;
                    for (var idx = 0; idx < data.Length; idx++)
                    {
                        // Registers in the data store are one-based, so with Offset 0 and three
                        // values, indices 1 to 3 are written.
                        memoryData[mapItem.Offset + idx + 1] = data[idx];
                    }
                }
            }
        }
    }

    private void Add(IntegrationModel item)
    {
        try
        {
            var meta = new ItemMeta
            {
                Item = item,
                Config = JsonConvert.DeserializeObject<IntegrationModbusModel>(item.Config)
            };
            // An empty map leaves the integration untracked and records no event. A null map
            // throws, and the error is recorded below.
            if (!meta.Config.Map.Any())
            {
                return;
            }

            if (meta.Config.Type is IntegrationModbusType.Rtu or IntegrationModbusType.Ascii)
            {
                meta.SerialPort = new System.IO.Ports.SerialPort(meta.Config.ComPort);
                meta.SerialPort.BaudRate = meta.Config.BaudRate;
                // Data bits and stop bits are fixed; only the port, baud rate and parity come from
                // the config.
                meta.SerialPort.DataBits = 8;
                meta.SerialPort.Parity = meta.Config.Parity;
                meta.SerialPort.StopBits = System.IO.Ports.StopBits.One;
                meta.SerialPort.Open();
                var streamResource = new SerialPortAdapter(meta.SerialPort);
                meta.ModbusSlave = meta.Config.Type == IntegrationModbusType.Rtu
                    ? ModbusSerialSlave.CreateRtu(meta.Config.ModbusId, streamResource)
                    : ModbusSerialSlave.CreateAscii(meta.Config.ModbusId, streamResource);
            }
            else
            {
                var ipAddress = IPAddress.Parse(meta.Config.IpAddress);
                meta.TcpListener = new TcpListener(ipAddress, meta.Config.Port);
                meta.TcpListener.Start();
                meta.ModbusSlave = ModbusTcpSlave.CreateTcp(meta.Config.ModbusId, meta.TcpListener);
            }

            // No coils or discrete inputs, and 10000 holding and input registers each, so Offset
            // plus the data length must stay within 10000.
            meta.ModbusSlave.DataStore = DataStoreFactory.CreateDefaultDataStore(0, 0, 10000, 10000);
            // The listen loop runs in the background and its task is kept, not awaited, so Add
            // returns at once.
            meta.Task = Task.Run(async () => await meta.ModbusSlave.ListenAsync());

            _eventManager.Add(EventAction.StartIntegration, new { item.Id, item.Description, item.Type }, null, item.Id);
            _metaItems.Add(meta);
        }
        catch (Exception ex)
        {
            // Any failure, whether bad JSON, an unparsable address or a busy port, is recorded and
            // logged, and the integration stays untracked.
            _eventManager.Add(EventAction.ErrorIntegration, new { item.Id, item.Description, item.Type, ErrorMessage = ex.Message }, null, item.Id);
            _logger.LogError(ex, item.Description);
        }
    }

    /// <summary>
    /// Frees the ports when the host stops, so a restarted host can listen on them again. No
    /// events are sent: the host's services are going away.
    /// </summary>
    public void Dispose()
    {
        lock (_syncObject)
        {
            foreach (var meta in _metaItems)
            {
                meta.ModbusSlave.Dispose();
                meta.SerialPort?.Close();
                meta.TcpListener?.Stop();
            }

            _metaItems.Clear();
        }
    }

    /// <summary>
    /// The port is chosen by the config type, because only that port was opened in Add.
    /// </summary>
    private void Remove(IntegrationModel item)
    {
        var meta = _metaItems.FirstOrDefault(u => u.Item.Id == item.Id);
        if (meta == null)
        {
            return;
        }

        meta.ModbusSlave.Dispose();
        if (meta.Config.Type is IntegrationModbusType.Rtu or IntegrationModbusType.Ascii)
        {
            meta.SerialPort.Close();
        }
        else
        {
            meta.TcpListener.Stop();
        }

        _eventManager.Add(EventAction.StopIntegration, new { item.Id, item.Description, item.Type }, null, item.Id);
        _metaItems.Remove(meta);
    }
}
