// Stands in for a loading unit's controller: one unit and one loading arm (ASN), served as a
// Modbus TCP slave (the NModbus4 stand-in's ModbusTcpSlave) on 127.0.0.1. It holds the registers
// of the example map in notes/gaps-field.md §6 and does just what the unit code needs to run: a unit
// cycle counter, and a filling state machine driven by the commands written to Control.Command.
// Values are little-endian, low word first: register i = b[2i] | b[2i+1] << 8.
//
// Usage: dotnet run -- [port] [--last-operation N] [--fill-seconds S]
//   port             TCP port on 127.0.0.1 (default 5020); any unit id is answered
//   --last-operation the number of the last finished operation (set it to the database's
//                    LastExternalNumberOperation when the database has one; default 0)
//   --fill-seconds   how long a filling takes to reach its dose (default 10)
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Modbus.Data;
using Modbus.Device;
using Modbus.Utility;

var port = 5020;
uint lastOperation = 0;
var fillSeconds = 10.0;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--last-operation": lastOperation = uint.Parse(args[++i]); break;
        case "--fill-seconds": fillSeconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: port = int.Parse(args[i]); break;
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var slave = ModbusTcpSlave.CreateTcp(1, listener);
slave.DataStore = DataStoreFactory.CreateDefaultDataStore(0, 0, 1000, 1000);
var device = new Device(slave.DataStore, lastOperation, fillSeconds);

Console.WriteLine($"Loading unit controller stand-in on 127.0.0.1:{port} (Modbus TCP, any unit id, FC03/FC04 read, FC06/FC16 write)");
Console.WriteLine(Device.MapDescription);
Console.WriteLine($"LastOperationNumber={lastOperation}, a filling reaches its dose in {fillSeconds} s. Ctrl+C stops.");

var listen = slave.ListenAsync();
var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
try
{
    while (!stop.IsCancellationRequested)
    {
        device.Tick();
        await Task.Delay(100, stop.Token);
    }
}
catch (OperationCanceledException)
{
}

slave.Dispose();
await listen;

internal class Device
{
    // Register map (protocol addresses), the example offsets of gaps-field.md §6.
    private const int Control = 0;            // CycleCount +0, SourceCommand +1, Command +2, Algorithm +3, Dose +4 (f32), AdditiveDose +6 (f32), ManualControl +8, AdditionalCommand +9
    private const int ArchiveControl = 20;    // RequestOperation +0 (u32), RequestError +2
    private const int Info = 100;             // 43 registers, see WriteInfo
    private const int AdditionalInfo = 150;   // 36 registers, all zero
    private const int OperationInfo = 200;    // 40 registers, see Record
    private const int SourceControlInfo = 250; // Available +0, State +1, Request +2, Source +3
    private const int ArchiveOperationInfo = 300;
    private const int Hash = 400, Trigger = 401, Params = 410, ParamsSize = 2;
    private const int UnitInfo = 500;         // CycleCount +0, CommunicationStatus +1, EquipmentStatus +2, CurrentTimestamp +3 (u32)
    private const int MirrorSize = 600;

    public const string MapDescription =
        "Register map (gaps-field.md §6): Control 0..9 (CycleCount 0, SourceCommand 1, Command 2, Algorithm 3, Dose 4 f32, AdditiveDose 6 f32, ManualControl 8, AdditionalCommand 9);\n" +
        "  ArchiveControl 20..23 (RequestOperation 20 u32, RequestError 22); Info 100..142 (State 130, CurrentState 131, Source 132); AdditionalInfo 150..185;\n" +
        "  OperationInfo 200..239; SourceControlInfo 250..253; ArchiveOperationInfo 300..339; settings: hash 400, trigger 401, params 410..411;\n" +
        "  unit Info 500..504 (CycleCount 500, CommunicationStatus 501, EquipmentStatus 502, CurrentTimestamp 503 u32 local seconds).\n" +
        "  Input registers mirror holding registers 0..599 (for ReadFunction 1 / FC04).";

    private const float Density = 750f;       // kg/m3
    private const float Temperature = 15f;    // °C

    private readonly DataStore _store;
    private readonly double _fillSeconds;
    private readonly Dictionary<uint, ushort[]> _archive = new();
    private DateTime _lastSecond = DateTime.Now;
    private DateTime _lastStep = DateTime.Now;

    private ushort _state = 1;                // AsnState: 1 Stop, 4 Filling, 6 FinishWaitConfirm, 7 Finish, 10 Interrupt
    private ushort _currentState;             // bit 0x40 while a filling runs
    private ushort _source = 1;               // 1 Sakura, 2 Panel
    private ushort _sourceControlState;       // 0 Work, 2 Confirm
    private uint _lastOperation;
    private ushort _unitCycle;
    private double _sumVolume, _sumMass;
    private double _startSumVolume, _startSumMass;
    private float _volume, _dose, _flow;
    private ushort _algorithm, _type;
    private uint _timeStart;

    public Device(DataStore store, uint lastOperation, double fillSeconds)
    {
        _store = store;
        _lastOperation = lastOperation;
        _fillSeconds = fillSeconds;
        _store.DataStoreWrittenTo += (_, e) => OnWritten(e.StartAddress, e.Data.Length);
        Tick();
    }

    /// <summary>Every 100 ms: the unit counter and clock once a second, the filling ramp, the registers.</summary>
    public void Tick()
    {
        lock (_store.SyncRoot)
        {
            var now = DateTime.Now;
            if (now - _lastSecond >= TimeSpan.FromSeconds(1))
            {
                _lastSecond = now;
                _unitCycle++;
            }

            var seconds = (now - _lastStep).TotalSeconds;
            _lastStep = now;
            if (_state == 4)
            {
                var step = (float)(_flow * seconds);
                if (_dose > 0 && _volume + step >= _dose)
                {
                    step = _dose - _volume;
                }

                _volume += step;
                _sumVolume = _startSumVolume + _volume;
                _sumMass = _startSumMass + _volume * Density / 1000;
                if (_dose > 0 && _volume >= _dose)
                {
                    Finish();
                }
            }

            WriteInfo();
            Put(UnitInfo, BitConverter.GetBytes(_unitCycle));
            Put(UnitInfo + 3, U32(LocalSeconds(now)));
            Put(SourceControlInfo, U16(1), U16(_sourceControlState), U16(0), U16(_source));

            for (var a = 0; a < MirrorSize; a++)
            {
                _store.InputRegisters[a + 1] = _store.HoldingRegisters[a + 1];
            }
        }
    }

    /// <summary>Reacts to a master's write (not to register levels), on the slave's thread.</summary>
    private void OnWritten(int start, int count)
    {
        bool Covers(int address) => address >= start && address < start + count;

        lock (_store.SyncRoot)
        {
            if (Covers(Control + 1))
            {
                OnSourceCommand(Get(Control + 1));
            }

            if (Covers(Control + 2))
            {
                OnCommand(Get(Control + 2));
            }

            if (Covers(ArchiveControl))
            {
                var number = (uint)(Get(ArchiveControl) | Get(ArchiveControl + 1) << 16);
                Put(ArchiveOperationInfo, _archive.TryGetValue(number, out var record) ? Bytes(record) : new byte[80]);
                Console.WriteLine($"archive request {number}: {(record != null ? "found" : "not found")}");
            }

            if (Covers(Trigger) && Get(Trigger) != 0)
            {
                // Take the settings: the hash is the CRC of the params block as the unit code computes it.
                var block = new byte[ParamsSize * 2];
                for (var i = 0; i < ParamsSize; i++)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(2 * i), Get(Params + i));
                }

                var crc = ModbusUtility.CalculateCrc(block);
                _store.HoldingRegisters[Hash + 1] = (ushort)(crc[0] | crc[1] << 8);
                Console.WriteLine($"settings taken, hash {_store.HoldingRegisters[Hash + 1]}");
            }

            WriteInfo();
        }
    }

    private void OnCommand(ushort command)
    {
        var old = _state;
        switch (command)
        {
            case 0x00 when _state == 7:
                _state = 1;
                break;
            case >= 0x0A and <= 0x0E when _state == 1:
                _algorithm = Get(Control + 3);
                _dose = BitConverter.ToSingle(Bytes(new[] { Get(Control + 4), Get(Control + 5) }));
                _type = (ushort)(command switch { 0x0B => 0x02, 0x0C => 0x06, 0x0D => 0x01, 0x0E => 0x05, _ => 0 } | (_dose > 0 ? 0x08 : 0));
                _flow = _dose > 0 ? (float)(_dose / _fillSeconds) : 10f;
                _volume = 0;
                _startSumVolume = _sumVolume;
                _startSumMass = _sumMass;
                _timeStart = LocalSeconds(DateTime.Now);
                _currentState |= 0x40;
                _state = 4;
                break;
            case 0x01 when _state is 4 or 10:
                Finish();
                break;
            case 0x14 when _state == 4:
                _state = 10;
                break;
            case 0x15 when _state == 10:
                _state = 4;
                break;
            case 0x16 when _state == 6:
                _state = 7;
                break;
            case 0x1E when _state == 10:
                _currentState &= unchecked((ushort)~0x40);
                _state = 1;
                break;
        }

        if (old != _state || command != 0)
        {
            Console.WriteLine($"command 0x{command:X2}: State {old} -> {_state}");
        }
    }

    private void OnSourceCommand(ushort command)
    {
        var old = (_source, _sourceControlState);
        switch (command)
        {
            case 0: _sourceControlState = 0; break;
            case 1: _source = 1; _sourceControlState = 2; break;  // Sakura takes control
            case 4: _source = 2; _sourceControlState = 2; break;  // Sakura releases it to the panel
        }

        if (old != (_source, _sourceControlState))
        {
            Console.WriteLine($"source command {command}: Source {_source}, SourceControlInfo.State {_sourceControlState}");
        }
    }

    /// <summary>Ends the filling: State 6 and the finished operation in OperationInfo and the archive.</summary>
    private void Finish()
    {
        _state = 6;
        _currentState &= unchecked((ushort)~0x40);
        _lastOperation++;

        var record = new ushort[40];
        void Set(int offset, byte[] bytes) => Registers(bytes).CopyTo(record, offset);
        Set(0, U32(_lastOperation));
        Set(4, U32(_timeStart));
        Set(6, U32(LocalSeconds(DateTime.Now)));
        Set(8, BitConverter.GetBytes(_startSumVolume));
        Set(12, BitConverter.GetBytes(_startSumMass));
        Set(16, BitConverter.GetBytes(_dose));
        Set(18, BitConverter.GetBytes(_volume));
        Set(20, BitConverter.GetBytes(_volume * Density / 1000));
        Set(22, BitConverter.GetBytes(Temperature));
        Set(24, BitConverter.GetBytes(Temperature));
        Set(26, BitConverter.GetBytes(Density));
        Set(28, BitConverter.GetBytes(Density));
        record[30] = 1;                        // UnitNumber
        record[31] = _type;                    // TypeOfOperation
        record[33] = 1;                        // Source: Sakura
        record[34] = _algorithm;

        _archive[_lastOperation] = record;
        Put(OperationInfo, Bytes(record));
        Console.WriteLine($"operation {_lastOperation} finished: volume {_volume:0.##} of dose {_dose:0.##}");
    }

    private void WriteInfo()
    {
        var filling = _state == 4;
        Put(Info,
            BitConverter.GetBytes(_sumVolume),
            BitConverter.GetBytes(_sumMass),
            BitConverter.GetBytes(1.0),                                  // CalibrationFactor
            BitConverter.GetBytes(filling ? _flow : 0f),                 // VolumeFlow
            BitConverter.GetBytes(filling ? _flow * Density / 1000 : 0f), // MassFlow
            BitConverter.GetBytes(Density),
            BitConverter.GetBytes(Temperature),
            BitConverter.GetBytes(0f),                                   // Pressure
            BitConverter.GetBytes(_volume),                              // CurrVolume
            BitConverter.GetBytes(_volume * Density / 1000),             // CurrMass
            BitConverter.GetBytes(_dose),                                // CurrDose
            U32(_lastOperation),
            U16(_state), U16(_currentState), U16(_source), U16(_algorithm), U16(_type));
        // NumberOfLastEvent, ErrorCode and ErrorHistory1..5 (135..142) stay zero.
    }

    private ushort Get(int address) => _store.HoldingRegisters[address + 1];

    /// <summary>Writes the bytes, one after another, into holding registers from address on.</summary>
    private void Put(int address, params byte[][] parts)
    {
        var registers = Registers(parts.SelectMany(u => u).ToArray());
        for (var i = 0; i < registers.Length; i++)
        {
            _store.HoldingRegisters[address + i + 1] = registers[i];
        }
    }

    private static ushort[] Registers(byte[] bytes)
    {
        var registers = new ushort[bytes.Length / 2];
        for (var i = 0; i < registers.Length; i++)
        {
            registers[i] = (ushort)(bytes[2 * i] | bytes[2 * i + 1] << 8);
        }

        return registers;
    }

    private static byte[] Bytes(ushort[] registers) => registers.SelectMany(u => new[] { (byte)u, (byte)(u >> 8) }).ToArray();

    private static byte[] U16(ushort value) => BitConverter.GetBytes(value);

    private static byte[] U32(uint value) => BitConverter.GetBytes(value);

    /// <summary>Seconds since 1970 counted from local wall time, as the unit code's clock sync does.</summary>
    private static uint LocalSeconds(DateTime now) => (uint)(now - new DateTime(1970, 1, 1)).TotalSeconds;
}
