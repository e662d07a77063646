// Stand-in for the NModbus4 package (slave side), which no registry here serves. Only the members
// the program calls (plus the write notification the device stand-in uses): a data store of
// 1-based register and bit collections, a Modbus TCP slave serving many masters at once, and a
// serial slave with RTU (CRC) or ASCII (LRC) framing. Function codes 01, 02, 03, 04, 06 and 16;
// anything else gets exception 01, an address out of the store exception 02.
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Text;
using Modbus.Data;
using Modbus.IO;
using Modbus.Utility;

namespace Modbus.Data
{
    /// <summary>
    /// 1-based like NModbus4's: element 0 is unused, register address a is element a + 1. Each
    /// element access takes the store's SyncRoot; lock SyncRoot yourself to change several
    /// registers so that no master reads them half-written.
    /// </summary>
    public class ModbusDataCollection<T>
    {
        private readonly T[] _items;
        private readonly object _syncRoot;

        internal ModbusDataCollection(int count, object syncRoot)
        {
            _items = new T[count + 1];
            _syncRoot = syncRoot;
        }

        public T this[int index]
        {
            get { lock (_syncRoot) return _items[index]; }
            set { lock (_syncRoot) _items[index] = value; }
        }

        /// <summary>Number of addressable elements (addresses 0 .. Count-1).</summary>
        internal int Count => _items.Length - 1;

        internal T[] ReadAddresses(int address, int count)
        {
            lock (_syncRoot) return _items.AsSpan(address + 1, count).ToArray();
        }

        internal void WriteAddresses(int address, T[] values)
        {
            lock (_syncRoot) values.CopyTo(_items, address + 1);
        }
    }

    public class DataStoreEventArgs : EventArgs
    {
        internal DataStoreEventArgs(ushort startAddress, ushort[] data)
        {
            StartAddress = startAddress;
            Data = data;
        }

        /// <summary>Protocol (0-based) address of the first holding register written.</summary>
        public ushort StartAddress { get; }

        /// <summary>
        /// Here Data is a plain array of the written register values, while NModbus4's event args
        /// give a discriminated union of bit or register collections together with a
        /// ModbusDataType.
        /// </summary>
        public ushort[] Data { get; }
    }

    public class DataStore
    {
        internal DataStore(ushort coils, ushort inputs, ushort holding, ushort input)
        {
            CoilDiscretes = new ModbusDataCollection<bool>(coils, SyncRoot);
            InputDiscretes = new ModbusDataCollection<bool>(inputs, SyncRoot);
            HoldingRegisters = new ModbusDataCollection<ushort>(holding, SyncRoot);
            InputRegisters = new ModbusDataCollection<ushort>(input, SyncRoot);
        }

        public object SyncRoot { get; } = new();
        public ModbusDataCollection<bool> CoilDiscretes { get; }
        public ModbusDataCollection<bool> InputDiscretes { get; }
        public ModbusDataCollection<ushort> HoldingRegisters { get; }
        public ModbusDataCollection<ushort> InputRegisters { get; }

        /// <summary>Raised after a master wrote holding registers (FC06, FC16), outside the lock, on the slave's thread.</summary>
        public event EventHandler<DataStoreEventArgs> DataStoreWrittenTo;

        /// <summary>
        /// In this stub only holding-register writes (FC06, FC16) raise the event, while NModbus4
        /// also raises it when coils are written.
        /// </summary>
        internal void OnWritten(ushort startAddress, ushort[] data)
            => DataStoreWrittenTo?.Invoke(this, new DataStoreEventArgs(startAddress, data));
    }

    public static class DataStoreFactory
    {
        public static DataStore CreateDefaultDataStore(ushort coilsCount, ushort inputsCount, ushort holdingRegistersCount, ushort inputRegistersCount)
            => new(coilsCount, inputsCount, holdingRegistersCount, inputRegistersCount);
    }
}

namespace Modbus.Device
{
    public abstract class ModbusSlave : IDisposable
    {
        protected ModbusSlave(byte unitId)
        {
            UnitId = unitId;
            // Coils and discrete inputs get no elements here, so every FC01 or FC02 read answers
            // exception 02, while NModbus4's default data store holds 65535 entries of each of the
            // four kinds.
            DataStore = DataStoreFactory.CreateDefaultDataStore(0, 0, ushort.MaxValue, ushort.MaxValue);
        }

        protected byte UnitId { get; }
        public DataStore DataStore { get; set; }
        protected bool Disposed { get; private set; }

        public abstract Task ListenAsync();

        public void Dispose()
        {
            Disposed = true;
            OnDispose();
        }

        protected abstract void OnDispose();

        /// <summary>Applies a request PDU to the data store and returns the response PDU.</summary>
        protected byte[] Apply(byte[] pdu)
        {
            var store = DataStore;
            if (pdu.Length < 5)
            {
                return Error(pdu.Length > 0 ? pdu[0] : (byte)0, 3);
            }

            var fc = pdu[0];
            var address = (pdu[1] << 8) | pdu[2];
            var value = (ushort)((pdu[3] << 8) | pdu[4]);
            switch (fc)
            {
                case 1:
                case 2:
                {
                    var bits = fc == 1 ? store.CoilDiscretes : store.InputDiscretes;
                    if (value is < 1 or > 2000) return Error(fc, 3);
                    if (address + value > bits.Count) return Error(fc, 2);
                    var data = bits.ReadAddresses(address, value);
                    var response = new byte[2 + (value + 7) / 8];
                    response[0] = fc;
                    response[1] = (byte)(response.Length - 2);
                    for (var i = 0; i < data.Length; i++)
                    {
                        if (data[i]) response[2 + i / 8] |= (byte)(1 << (i % 8));
                    }

                    return response;
                }
                case 3:
                case 4:
                {
                    var registers = fc == 3 ? store.HoldingRegisters : store.InputRegisters;
                    if (value is < 1 or > 125) return Error(fc, 3);
                    if (address + value > registers.Count) return Error(fc, 2);
                    var data = registers.ReadAddresses(address, value);
                    var response = new byte[2 + value * 2];
                    response[0] = fc;
                    response[1] = (byte)(value * 2);
                    for (var i = 0; i < data.Length; i++)
                    {
                        response[2 + 2 * i] = (byte)(data[i] >> 8);
                        response[3 + 2 * i] = (byte)data[i];
                    }

                    return response;
                }
                case 6:
                {
                    if (address >= store.HoldingRegisters.Count) return Error(fc, 2);
                    store.HoldingRegisters.WriteAddresses(address, new[] { value });
                    store.OnWritten((ushort)address, new[] { value });
                    return pdu[..5];
                }
                case 16:
                {
                    if (value is < 1 or > 123 || pdu.Length < 6 || pdu[5] != value * 2 || pdu.Length < 6 + value * 2)
                        return Error(fc, 3);
                    if (address + value > store.HoldingRegisters.Count) return Error(fc, 2);
                    var data = new ushort[value];
                    for (var i = 0; i < value; i++)
                    {
                        data[i] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                    }

                    store.HoldingRegisters.WriteAddresses(address, data);
                    store.OnWritten((ushort)address, data);
                    return pdu[..5];
                }
                default:
                    // Functions 05, 15 and 23 also land here and get exception 01, while
                    // NModbus4's slave serves coil writes and read/write multiple registers.
                    return Error(fc, 1);
            }
        }

        private static byte[] Error(byte fc, byte code) => new[] { (byte)(fc | 0x80), code };
    }

    /// <summary>
    /// Serves every master that connects to the (already started) listener, each on its own task.
    /// Requests are answered whatever their unit id, as a plain Modbus TCP device does.
    /// </summary>
    public class ModbusTcpSlave : ModbusSlave
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _masters = new();

        private ModbusTcpSlave(byte unitId, TcpListener listener) : base(unitId)
        {
            _listener = listener;
        }

        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener tcpListener) => new(unitId, tcpListener);

        /// <summary>The masters connected now.</summary>
        public ReadOnlyCollection<TcpClient> Masters
        {
            get { lock (_masters) return _masters.ToList().AsReadOnly(); }
        }

        public override async Task ListenAsync()
        {
            while (!Disposed)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception) when (Disposed)
                {
                    return;
                }

                lock (_masters) _masters.Add(client);
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (!Disposed)
                {
                    await stream.ReadExactlyAsync(header);
                    var length = (header[4] << 8) | header[5];
                    if (length < 2 || length > 254)
                    {
                        break;
                    }

                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu);

                    var response = Apply(pdu);
                    var frame = new byte[7 + response.Length];
                    Array.Copy(header, frame, 4);
                    frame[4] = (byte)((response.Length + 1) >> 8);
                    frame[5] = (byte)(response.Length + 1);
                    frame[6] = header[6];
                    response.CopyTo(frame, 7);
                    await stream.WriteAsync(frame);
                }
            }
            catch (Exception)
            {
                // The master went away or sent garbage: drop the connection.
            }
            finally
            {
                lock (_masters) _masters.Remove(client);
                client.Close();
            }
        }

        protected override void OnDispose()
        {
            _listener.Stop();
            lock (_masters)
            {
                foreach (var client in _masters)
                {
                    client.Close();
                }

                _masters.Clear();
            }
        }
    }

    /// <summary>
    /// A slave on a serial line, RTU (binary, CRC-16) or ASCII (':' hex LRC CR LF). Requests to
    /// another address are read and ignored; address 0 (broadcast) writes are applied without reply.
    /// </summary>
    public class ModbusSerialSlave : ModbusSlave
    {
        private readonly IStreamResource _resource;
        private readonly bool _ascii;

        private ModbusSerialSlave(byte unitId, IStreamResource resource, bool ascii) : base(unitId)
        {
            _resource = resource;
            _ascii = ascii;
        }

        public static ModbusSerialSlave CreateRtu(byte unitId, IStreamResource streamResource) => new(unitId, streamResource, false);

        public static ModbusSerialSlave CreateAscii(byte unitId, IStreamResource streamResource) => new(unitId, streamResource, true);

        public override Task ListenAsync() => Task.Run(Listen);

        private void Listen()
        {
            while (!Disposed)
            {
                byte[] frame;
                try
                {
                    frame = _ascii ? ReadAsciiFrame() : ReadRtuFrame();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (InvalidDataException)
                {
                    // Bad checksum or unknown function: drop whatever is buffered and resync.
                    _resource.DiscardInBuffer();
                    continue;
                }
                catch (Exception) when (Disposed)
                {
                    return;
                }

                if (frame[0] != UnitId && frame[0] != 0)
                {
                    continue;
                }

                var response = Apply(frame[1..]);
                if (frame[0] == 0)
                {
                    continue;
                }

                var reply = new byte[1 + response.Length];
                reply[0] = UnitId;
                response.CopyTo(reply, 1);
                var bytes = _ascii ? AsciiFrame(reply) : reply.Concat(ModbusUtility.CalculateCrc(reply)).ToArray();
                _resource.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>Returns address + PDU of one request, CRC checked.</summary>
        private byte[] ReadRtuFrame()
        {
            var frame = new List<byte>(ReadBytes(2));
            var fc = frame[1];
            if (fc is >= 1 and <= 6)
            {
                frame.AddRange(ReadBytes(4 + 2));
            }
            else if (fc is 15 or 16)
            {
                frame.AddRange(ReadBytes(5));
                frame.AddRange(ReadBytes(frame[6] + 2));
            }
            else
            {
                throw new InvalidDataException($"Unknown function {fc}.");
            }

            var body = frame.Take(frame.Count - 2).ToArray();
            var crc = ModbusUtility.CalculateCrc(body);
            if (crc[0] != frame[^2] || crc[1] != frame[^1])
            {
                throw new InvalidDataException("Bad CRC.");
            }

            return body;
        }

        /// <summary>Returns address + PDU of one request, LRC checked.</summary>
        private byte[] ReadAsciiFrame()
        {
            while (ReadBytes(1)[0] != ':')
            {
            }

            var text = new StringBuilder();
            for (var c = (char)ReadBytes(1)[0]; c != '\n'; c = (char)ReadBytes(1)[0])
            {
                text.Append(c);
            }

            var hex = text.ToString().TrimEnd('\r');
            byte[] bytes;
            try
            {
                bytes = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                throw new InvalidDataException("Bad ASCII frame.");
            }

            if (bytes.Length < 3 || Lrc(bytes[..^1]) != bytes[^1])
            {
                throw new InvalidDataException("Bad LRC.");
            }

            return bytes[..^1];
        }

        private static byte[] AsciiFrame(byte[] message)
            => Encoding.ASCII.GetBytes(":" + Convert.ToHexString(message) + Lrc(message).ToString("X2") + "\r\n");

        private static byte Lrc(byte[] data)
        {
            byte sum = 0;
            foreach (var b in data)
            {
                sum += b;
            }

            return (byte)-sum;
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            ModbusTransport.ReadExactly(_resource.Read, buffer, 0, count);
            return buffer;
        }

        protected override void OnDispose()
        {
            _resource.Dispose();
        }
    }
}
