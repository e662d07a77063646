// Stand-in for the NModbus4 package (master side), which no registry here serves. Only the members
// the program calls: a Modbus TCP master (MBAP header, transaction ids, old-response skipping) over a
// TcpClient, a Modbus RTU master (CRC-16 framing) over an IStreamResource, the SerialPortAdapter,
// and ModbusUtility.CalculateCrc. Function codes 01, 02, 03, 04, 06 and 16. A Modbus exception
// response throws SlaveException; a timeout of the underlying stream throws its own exception.
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;
using Modbus.Utility;

namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>CRC-16/Modbus (init 0xFFFF, poly 0xA001), low byte first.</summary>
        public static byte[] CalculateCrc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}

namespace Modbus.IO
{
    /// <summary>A byte stream a serial master or slave talks over (a serial port, or anything like one).</summary>
    public interface IStreamResource : IDisposable
    {
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }

    /// <summary>Framing of one master: sends a request PDU and returns the response PDU.</summary>
    public abstract class ModbusTransport
    {
        /// <summary>TCP only: how many responses with an older transaction id are skipped before failing.</summary>
        public uint RetryOnOldResponseThreshold { get; set; } = 3;

        internal abstract byte[] Exchange(byte slave, byte[] pdu);

        internal static void ReadExactly(Func<byte[], int, int, int> read, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var n = read(buffer, offset, count);
                if (n <= 0)
                {
                    throw new IOException("Connection closed by the other end.");
                }

                offset += n;
                count -= n;
            }
        }
    }

    internal class IpTransport : ModbusTransport
    {
        private readonly TcpClient _client;
        private readonly object _sync = new();
        private ushort _transactionId;

        public IpTransport(TcpClient client)
        {
            _client = client;
        }

        internal override byte[] Exchange(byte slave, byte[] pdu)
        {
            lock (_sync)
            {
                // The stream exists only once the client is connected, so it is taken on each call.
                // Socket reads and writes honour the client's ReceiveTimeout and SendTimeout.
                var stream = _client.GetStream();
                var id = ++_transactionId;
                var frame = new byte[7 + pdu.Length];
                frame[0] = (byte)(id >> 8);
                frame[1] = (byte)id;
                frame[4] = (byte)((pdu.Length + 1) >> 8);
                frame[5] = (byte)(pdu.Length + 1);
                frame[6] = slave;
                pdu.CopyTo(frame, 7);
                stream.Write(frame, 0, frame.Length);

                for (uint skipped = 0; ; skipped++)
                {
                    var header = new byte[7];
                    ReadExactly(stream.Read, header, 0, 7);
                    var length = (header[4] << 8) | header[5];
                    if (length < 2)
                    {
                        throw new IOException("Bad MBAP length.");
                    }

                    var response = new byte[length - 1];
                    ReadExactly(stream.Read, response, 0, response.Length);

                    var responseId = (ushort)((header[0] << 8) | header[1]);
                    if (responseId == id)
                    {
                        return response;
                    }

                    // A late answer to an earlier (timed-out) request: drop it and read on.
                    if ((ushort)(id - responseId) < 0x8000 && skipped < RetryOnOldResponseThreshold)
                    {
                        continue;
                    }

                    throw new IOException($"Response transaction id {responseId} does not match request {id}.");
                }
            }
        }
    }

    internal class RtuTransport : ModbusTransport
    {
        private readonly IStreamResource _resource;

        public RtuTransport(IStreamResource resource)
        {
            _resource = resource;
        }

        internal override byte[] Exchange(byte slave, byte[] pdu)
        {
            var frame = new byte[1 + pdu.Length];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            var crc = ModbusUtility.CalculateCrc(frame);
            var request = frame.Concat(crc).ToArray();

            _resource.DiscardInBuffer();
            _resource.Write(request, 0, request.Length);

            // Address, function, and one more byte tell how long the rest of the frame is.
            var head = new byte[3];
            ReadExactly(_resource.Read, head, 0, 3);
            int rest;
            if ((head[1] & 0x80) != 0)
                rest = 2;
            else if (head[1] is 1 or 2 or 3 or 4)
                rest = head[2] + 2;
            else
                rest = 3 + 2;

            var response = new byte[3 + rest];
            head.CopyTo(response, 0);
            ReadExactly(_resource.Read, response, 3, rest);

            var expected = ModbusUtility.CalculateCrc(response[..^2]);
            if (expected[0] != response[^2] || expected[1] != response[^1])
            {
                throw new IOException("Bad CRC in RTU response.");
            }

            if (response[0] != slave)
            {
                throw new IOException($"Response from slave {response[0]}, expected {slave}.");
            }

            return response[1..^2];
        }
    }
}

namespace Modbus.Serial
{
    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort _port;

        public SerialPortAdapter(SerialPort port)
        {
            _port = port;
        }

        public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
        public int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }
        public void DiscardInBuffer() => _port.DiscardInBuffer();
        public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);
        public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);
        public void Dispose() => _port.Dispose();
    }
}

namespace Modbus.Device
{
    /// <summary>The slave answered with a Modbus exception response.</summary>
    public class SlaveException : Exception
    {
        /// <summary>
        /// Only the function and exception codes are kept here, while NModbus4's SlaveException
        /// also gives the address of the slave that answered.
        /// </summary>
        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Modbus exception {exceptionCode} for function {functionCode}.")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }

        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }
    }

    public interface IModbusSerialMaster
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    /// <summary>The six calls, built as PDUs and handed to the transport for framing.</summary>
    public abstract class ModbusMaster
    {
        protected ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
            => ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            var pdu = new byte[] { 6, (byte)(registerAddress >> 8), (byte)registerAddress, (byte)(value >> 8), (byte)value };
            var response = Send(slaveAddress, pdu);
            if (!response.AsSpan().SequenceEqual(pdu))
            {
                throw new IOException("Write single register: the response does not echo the request.");
            }
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (data.Length is < 1 or > 123)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "1 to 123 registers per write.");
            }

            var pdu = new byte[6 + data.Length * 2];
            pdu[0] = 16;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[3] = (byte)(data.Length >> 8);
            pdu[4] = (byte)data.Length;
            pdu[5] = (byte)(data.Length * 2);
            for (var i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }

            var response = Send(slaveAddress, pdu);
            if (response.Length != 5 || !response.AsSpan(0, 5).SequenceEqual(pdu.AsSpan(0, 5)))
            {
                throw new IOException("Write multiple registers: unexpected response.");
            }
        }

        private ushort[] ReadRegisters(byte function, byte slave, ushort start, ushort count)
        {
            if (count is < 1 or > 125)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "1 to 125 registers per read.");
            }

            var response = Send(slave, Request(function, start, count));
            if (response.Length < 2 || response[1] != count * 2 || response.Length != 2 + count * 2)
            {
                throw new IOException("Read registers: unexpected response length.");
            }

            var result = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = (ushort)((response[2 + 2 * i] << 8) | response[3 + 2 * i]);
            }

            return result;
        }

        private bool[] ReadBits(byte function, byte slave, ushort start, ushort count)
        {
            if (count is < 1 or > 2000)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "1 to 2000 bits per read.");
            }

            var response = Send(slave, Request(function, start, count));
            var bytes = (count + 7) / 8;
            if (response.Length < 2 || response[1] != bytes || response.Length != 2 + bytes)
            {
                throw new IOException("Read bits: unexpected response length.");
            }

            var result = new bool[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = (response[2 + i / 8] & (1 << (i % 8))) != 0;
            }

            return result;
        }

        private static byte[] Request(byte function, ushort start, ushort count)
            => new[] { function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };

        private byte[] Send(byte slave, byte[] pdu)
        {
            // The exchange is made only once, so an IOException or a stream timeout reaches the
            // caller straight away, unlike NModbus4, whose transport retries a failed request up
            // to its Retries count (three by default).
            var response = Transport.Exchange(slave, pdu);
            if (response.Length >= 2 && response[0] == (pdu[0] | 0x80))
            {
                throw new SlaveException(pdu[0], response[1]);
            }

            if (response.Length == 0 || response[0] != pdu[0])
            {
                throw new IOException($"Response function {(response.Length > 0 ? response[0] : -1)} for request {pdu[0]}.");
            }

            return response;
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(TcpClient client) : base(new IpTransport(client))
        {
        }

        /// <summary>The client may still be unconnected; its stream is used from the first call on.</summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient) => new(tcpClient);
    }

    public class ModbusSerialMaster : ModbusMaster, IModbusSerialMaster
    {
        private ModbusSerialMaster(IStreamResource resource) : base(new RtuTransport(resource))
        {
        }

        public static ModbusSerialMaster CreateRtu(IStreamResource streamResource) => new(streamResource);
    }
}
