// Stands in for a loading unit's controller: one unit with one loading arm (ASN), one additive
// dispenser, one safety interlock (PAZ) and one switch, served as a Modbus TCP slave (the NModbus4
// stand-in's ModbusTcpSlave) on 127.0.0.1. It holds the registers of the map below (Device's
// constants and MapDescription) and does just what the unit code needs to run: a unit cycle
// counter and clock, state machines driven by the commands
// written to the control registers, and the handover of control. Values are little-endian, low word
// first: register i = b[2i] | b[2i+1] << 8. What the field does (a panel asking for control, a
// panel starting a filling, an interlock tripping) is done by writing the registers from outside.
//
// Usage: dotnet run -- [port] [--last-operation N] [--fill-seconds S] [--clock-offset S]
//   port             TCP port on 127.0.0.1 (default 5020); any unit id is answered
//   --last-operation the number of the last finished operation (set it to the database's
//                    LastExternalNumberOperation when the database has one; default 0)
//   --fill-seconds   how long a filling takes to reach its dose (default 10)
//   --clock-offset   seconds the controller's clock is off at power-up (default 0)
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Modbus.Data;
using Modbus.Device;
using Modbus.Utility;

var port = 5020;
uint lastOperation = 0;
var fillSeconds = 10.0;
var clockOffset = 0.0;
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--last-operation": lastOperation = uint.Parse(args[++i]); break;
        case "--fill-seconds": fillSeconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--clock-offset": clockOffset = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: port = int.Parse(args[i]); break;
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var slave = ModbusTcpSlave.CreateTcp(1, listener);
slave.DataStore = DataStoreFactory.CreateDefaultDataStore(0, 0, 1000, 1000);
var device = new Device(slave.DataStore, lastOperation, fillSeconds, clockOffset);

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
    // Register map (protocol addresses).
    private const int Control = 0;            // CycleCount +0, SourceCommand +1, Command +2, Algorithm +3, Dose +4 (f32), AdditiveDose +6 (f32), ManualControl +8, AdditionalCommand +9
    private const int ArchiveControl = 20;    // RequestOperation +0 (u32), RequestError +2
    private const int Info = 100;             // 43 registers, see WriteInfo
    private const int AdditionalInfo = 150;   // 36 registers, all zero
    // The last finished operation, 40 registers: NumberOfOperation +0, AdditiveOperation +2, TimeStart +4, TimeFinish +6 (u32),
    // StartSumVolume +8, StartSumMass +12 (f64), Dose +16, Volume +18, Mass +20, Mean/LastTemperature +22/+24, Mean/LastDensity +26/+28 (f32),
    // UnitNumber +30, TypeOfOperation +31, Source +33, Algorithm +34.
    private const int OperationInfo = 200;
    private const int SourceControlInfo = 250; // Available +0, State +1, Request +2, Source +3
    private const int ArchiveOperationInfo = 300; // the record asked for through ArchiveControl, laid out as OperationInfo
    private const int UnitInfo = 500;         // CycleCount +0, CommunicationStatus +1, EquipmentStatus +2, CurrentTimestamp +3 (u32)
    private const int SyncTimestamp = 506;    // the clock is set by writing u32 local seconds here
    // The additive dispenser.
    private const int AdditiveControl = 600;  // CycleCount +0, SourceCommand +1, Mode +2, Command +3, Dose +4 (f32), Speed +6 (f32)
    private const int AdditiveInfo = 610;     // State +0, CurrentState +1, Mode +2, Source +3, LastOperationNumber +6 (u32), CurrDose +10, CurrSetSpeed +12, CurrVolume +18 (f32), SumVolume +22 (f64)
    private const int AdditiveOperationInfo = 660; // NumberOfOperation +0, TimeStart +3, TimeFinish +5 (u32), Dose +15, Volume +17 (f32), Mode +30, Source +31
    private const int AdditiveSourceControlInfo = 700;
    // The safety interlock (PAZ): its state lives in its Info.State register, so tripping it is a write there.
    private const int PazControl = 800;       // CycleCount +0, SourceCommand +1, Command +2
    private const int PazInfo = 810;          // State +0 (0 Work, 1 Block, 50 Manual), Blocks +1, ErrorCode +2; ValveInfo 813..820, BlockInfo 821..836
    private const int PazSourceControlInfo = 837;
    // A switch: info (io: bits 0-1 position, bits 4-5 acknowledged position; sp) and control (command, select).
    private const int SwitchInfo = 900, SwitchControl = 910;
    private const int MirrorSize = 1000;

    /// <summary>Settings blocks: hash, trigger, params, params size (the ASN's, the additive's, the PAZ's).</summary>
    private static readonly (int Hash, int Trigger, int Params, int Size)[] Settings =
        { (400, 401, 410, 2), (710, 711, 712, 2), (850, 851, 852, 2) };

    public const string MapDescription =
        "Register map: Control 0..9 (CycleCount 0, SourceCommand 1, Command 2, Algorithm 3, Dose 4 f32, AdditiveDose 6 f32, ManualControl 8, AdditionalCommand 9);\n" +
        "  ArchiveControl 20..23 (RequestOperation 20 u32, RequestError 22); Info 100..142 (State 130, CurrentState 131, Source 132); AdditionalInfo 150..185;\n" +
        "  OperationInfo 200..239 (NumberOfOperation 200 u32, AdditiveOperation 202 u32, TimeStart 204 u32, TimeFinish 206 u32); SourceControlInfo 250..253 (a panel asks for control by writing 1 to Request 252); ArchiveOperationInfo 300..339;\n" +
        "  settings: hash 400, trigger 401, params 410..411;\n" +
        "  unit Info 500..504 (CycleCount 500, CommunicationStatus 501, EquipmentStatus 502, CurrentTimestamp 503 u32 local seconds), clock set at 506 (u32).\n" +
        "  Additive: Control 600..609 (SourceCommand 601, Mode 602, Command 603, Dose 604 f32, Speed 606 f32), Info 610..649 (State 610, CurrentState 611, Source 613),\n" +
        "  AdditionalInfo 650..659, OperationInfo 660..699 (NumberOfOperation 660 u32, TimeStart 663 u32, TimeFinish 665 u32, Mode 690), SourceControlInfo 700..703, settings hash 710, trigger 711, params 712..713.\n" +
        "  PAZ: Control 800..802 (SourceCommand 801, Command 802), Info 810..812 (State 810: write 1 to trip it), ValveInfo 813..820, BlockInfo 821..836,\n" +
        "  SourceControlInfo 837..840, settings hash 850, trigger 851, params 852..853.\n" +
        "  Switch: info 900 (io) 901 (sp), control 910 (command) 911 (select).\n" +
        "  Input registers mirror holding registers 0..999 (for ReadFunction 1 / FC04).";

    private const float Density = 750f;       // kg/m3
    private const float Temperature = 15f;    // °C

    private readonly DataStore _store;
    private readonly double _fillSeconds;
    private readonly Dictionary<uint, ushort[]> _archive = new();
    private DateTime _lastStep = DateTime.Now;
    private double _clockOffset;

    private ushort _state = 1;                // AsnState: 1 Stop, 4 Filling, 6 FinishWaitConfirm, 7 Finish, 10 Interrupt, 50 ServiceMode
    private ushort _currentState;             // bit 0x40 while a filling runs
    private readonly Handover _asnSource = new("ASN"), _additiveSource = new("additive"), _pazSource = new("PAZ");
    private uint _lastOperation;
    private ushort _unitCycle;
    private double _sumVolume, _sumMass;
    private double _startSumVolume, _startSumMass;
    private float _volume, _dose, _flow;
    private ushort _algorithm, _type;
    private uint _timeStart;
    private uint _fillingAdditiveOperation;    // the additive operation that ran during the filling

    // The additive dispenser: AdditiveStateEnum 1 Stop, 2 FillingAllowed, 3 Filling, 5 Finish, 10 Interrupt.
    private ushort _additiveState = 1, _additiveMode;
    private float _additiveDose, _additiveSpeed, _additiveVolume;
    private double _additiveSumVolume;
    private uint _additiveLastOperation, _additiveTimeStart;

    public Device(DataStore store, uint lastOperation, double fillSeconds, double clockOffset)
    {
        _store = store;
        _lastOperation = lastOperation;
        _fillSeconds = fillSeconds;
        _clockOffset = clockOffset;
        _store.DataStoreWrittenTo += (_, e) => OnWritten(e.StartAddress, e.Data.Length);
        Tick();
    }

    /// <summary>Every 100 ms (a scan): the unit counter and clock, the filling ramps, the registers.</summary>
    public void Tick()
    {
        lock (_store.SyncRoot)
        {
            var now = DateTime.Now;
            _unitCycle++;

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

            if (_additiveState == 3)
            {
                var step = Math.Min(_additiveSpeed * (float)seconds, _additiveDose - _additiveVolume);
                _additiveVolume += step;
                _additiveSumVolume += step;
                if (_additiveVolume >= _additiveDose)
                {
                    FinishAdditive();
                }
            }

            WriteInfo();
            Put(UnitInfo, BitConverter.GetBytes(_unitCycle));
            Put(UnitInfo + 3, U32((uint)(LocalSeconds(now) + _clockOffset)));
            Put(SourceControlInfo, _asnSource.Registers());
            Put(AdditiveInfo, U16(_additiveState), U16((ushort)(_additiveState == 3 ? 1 : 0)), U16(_additiveMode), U16(_additiveSource.Source));
            Put(AdditiveInfo + 6, U32(_additiveLastOperation));
            Put(AdditiveInfo + 10, BitConverter.GetBytes(_additiveDose), BitConverter.GetBytes(_additiveSpeed));
            Put(AdditiveInfo + 18, BitConverter.GetBytes(_additiveVolume));
            Put(AdditiveInfo + 22, BitConverter.GetBytes(_additiveSumVolume));
            Put(AdditiveSourceControlInfo, _additiveSource.Registers());
            Put(PazSourceControlInfo, _pazSource.Registers());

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
            // Each device's handover: its SourceCommand and its panel's Request.
            foreach (var (handover, sourceCommand, request) in new[]
            {
                (_asnSource, Control + 1, SourceControlInfo + 2),
                (_additiveSource, AdditiveControl + 1, AdditiveSourceControlInfo + 2),
                (_pazSource, PazControl + 1, PazSourceControlInfo + 2)
            })
            {
                if (Covers(sourceCommand))
                {
                    handover.OnCommand(Get(sourceCommand));
                }

                if (Covers(request))
                {
                    handover.OnPanelRequest(Get(request));
                }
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

            if (Covers(SyncTimestamp))
            {
                var written = (uint)(Get(SyncTimestamp) | Get(SyncTimestamp + 1) << 16);
                _clockOffset = written - LocalSeconds(DateTime.Now);
                Console.WriteLine($"clock set to {new DateTime(1970, 1, 1).AddSeconds(written)}");
            }

            foreach (var (hash, trigger, parameters, size) in Settings)
            {
                if (Covers(trigger) && Get(trigger) != 0)
                {
                    // Take the settings: the hash is the CRC of the params block as the unit code computes it.
                    var block = new byte[size * 2];
                    for (var i = 0; i < size; i++)
                    {
                        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(2 * i), Get(parameters + i));
                    }

                    var crc = ModbusUtility.CalculateCrc(block);
                    _store.HoldingRegisters[hash + 1] = (ushort)(crc[0] | crc[1] << 8);
                    Console.WriteLine($"settings at {parameters} taken, hash {_store.HoldingRegisters[hash + 1]}");
                }
            }

            if (Covers(AdditiveControl + 3))
            {
                OnAdditiveCommand(Get(AdditiveControl + 3));
            }

            if (Covers(PazControl + 2))
            {
                var state = Get(PazInfo);
                var next = (Get(PazControl + 2), state) switch
                {
                    (1, 1) => 0,     // ClearBlock
                    (50, 0) => 50,   // ToManual
                    (51, 50) => 0,   // FromManual
                    _ => state
                };
                _store.HoldingRegisters[PazInfo + 1] = (ushort)next;
                Console.WriteLine($"PAZ command {Get(PazControl + 2)}: State {state} -> {next}");
            }

            if (Covers(SwitchControl) && Get(SwitchControl) == 1)
            {
                // Acknowledge: the alarm bits take the position bits.
                var io = Get(SwitchInfo);
                _store.HoldingRegisters[SwitchInfo + 1] = (ushort)((io & ~0x30) | (io & 0x3) << 4);
            }

            if (Covers(SwitchControl + 1))
            {
                _store.HoldingRegisters[SwitchInfo + 1] = (ushort)((Get(SwitchInfo) & ~0x3) | (Get(SwitchControl + 1) & 0x3));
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
                _fillingAdditiveOperation = 0;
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
            case 0x32 when _state == 1:
                _state = 50;
                break;
            case 0x33 when _state == 50:
                _state = 1;
                break;
        }

        if (old != _state || command != 0)
        {
            Console.WriteLine($"command 0x{command:X2}: State {old} -> {_state}");
        }
    }

    private void OnAdditiveCommand(ushort command)
    {
        var old = _additiveState;
        switch (command)
        {
            case 1 when _additiveState == 1:   // Set: the task written from Mode on
                _additiveMode = Get(AdditiveControl + 2);
                _additiveDose = BitConverter.ToSingle(Bytes(new[] { Get(AdditiveControl + 4), Get(AdditiveControl + 5) }));
                _additiveSpeed = BitConverter.ToSingle(Bytes(new[] { Get(AdditiveControl + 6), Get(AdditiveControl + 7) }));
                _additiveVolume = 0;
                _additiveTimeStart = LocalSeconds(DateTime.Now);
                _additiveState = 2;
                break;
            case 2 when _additiveState == 2:   // Start
                _additiveTimeStart = LocalSeconds(DateTime.Now);
                _additiveState = 3;
                break;
            case 3 when _additiveState == 3:   // Pause
                _additiveState = 10;
                break;
            case 4 when _additiveState == 10:  // Resume
                _additiveState = 3;
                break;
            case 0 when _additiveState is 2 or 3 or 10: // Stop
                FinishAdditive();
                break;
            case 5 when _additiveState == 5:   // Confirm
                _additiveState = 1;
                break;
        }

        if (old != _additiveState)
        {
            Console.WriteLine($"additive command {command}: State {old} -> {_additiveState}");
        }
    }

    /// <summary>
    /// Ends the dose: State 5 (Finish) and the finished operation in the additive's OperationInfo;
    /// a dose ended while the loading arm fills is that filling's additive operation.
    /// </summary>
    private void FinishAdditive()
    {
        _additiveState = 5;
        _additiveLastOperation++;
        if (_state is 4 or 10)
        {
            _fillingAdditiveOperation = _additiveLastOperation;
        }

        Put(AdditiveOperationInfo, U32(_additiveLastOperation));
        Put(AdditiveOperationInfo + 3, U32(_additiveTimeStart), U32(LocalSeconds(DateTime.Now)));
        Put(AdditiveOperationInfo + 15, BitConverter.GetBytes(_additiveDose), BitConverter.GetBytes(_additiveVolume));
        Put(AdditiveOperationInfo + 30, U16(_additiveMode), U16(_additiveSource.Source));
        Console.WriteLine($"additive operation {_additiveLastOperation} finished: volume {_additiveVolume:0.##} of dose {_additiveDose:0.##}");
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
        Set(2, U32(_fillingAdditiveOperation));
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
        record[33] = _asnSource.Source;        // Source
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
            U16(_state), U16(_currentState), U16(_asnSource.Source), U16(_algorithm), U16(_type));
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

    /// <summary>
    /// Who controls a device (Source 1 Sakura, 2 the panel) and the handover exchange
    /// (SourceControlInfo.State 0 Work, 1 Request, 2 Confirm), driven by the SourceCommand written
    /// (0 none, 1 take, 2 confirm a request, 3 decline it, 4 release) and by the panel's request.
    /// </summary>
    private class Handover(string name)
    {
        public ushort Source { get; private set; } = 1;
        private ushort _state;

        public byte[][] Registers() => new[] { U16(1), U16(_state), U16(0), U16(Source) };

        public void OnCommand(ushort command)
        {
            var old = (Source, _state);
            switch (command)
            {
                case 0: _state = 0; break;
                case 1: Source = 1; _state = 2; break;                 // Sakura takes control
                case 2 when _state == 1: Source = 2; _state = 2; break; // Sakura hands it to the panel that asked
                case 3 when _state == 1: _state = 0; break;            // Sakura declines the panel's request
                case 4: Source = 2; _state = 2; break;                 // Sakura releases it to the panel
            }

            if (old != (Source, _state))
            {
                Console.WriteLine($"{name} source command {command}: Source {Source}, SourceControlInfo.State {_state}");
            }
        }

        /// <summary>The panel asks for control (1) while Sakura holds it.</summary>
        public void OnPanelRequest(ushort request)
        {
            if (request == 1 && Source == 1)
            {
                _state = 1;
                Console.WriteLine($"{name}: the panel asks for control");
            }
        }
    }
}
