using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Modbus.Device;

namespace Sakura.Tests.Field;

/// <summary>
/// The device stand-in (stubs/ModbusDevice) started as its own process on a free port of
/// 127.0.0.1, and a Modbus master of the test's own that plays the field: a panel or a wire that
/// writes the device's registers.
/// </summary>
public sealed class DeviceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly TcpClient _client = new();
    private readonly ModbusIpMaster _master;

    public int Port { get; }

    public DeviceProcess(params string[] options)
    {
        // Port 0 makes the operating system pick a free port; the listener is stopped at once so
        // the child process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // tests/Sakura.Tests/bin/<configuration>/<framework>/ → stubs/ModbusDevice/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(root, "stubs", "ModbusDevice", "bin", output.Parent.Name, output.Name, "ModbusDevice.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { dll, Port.ToString() }.Concat(options))
        {
            start.ArgumentList.Add(argument);
        }
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var until = DateTime.Now.AddSeconds(30);
        while (!Output.Contains("Ctrl+C stops"))
        {
            if (DateTime.Now > until || _process.HasExited) throw new TimeoutException(Output);
            Thread.Sleep(100);
        }
        _client.Connect(IPAddress.Loopback, Port);
        _master = ModbusIpMaster.CreateIp(_client);
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public ushort[] Read(ushort address, ushort count) => _master.ReadHoldingRegisters(1, address, count);

    public void Write(ushort address, params ushort[] values) => _master.WriteMultipleRegisters(1, address, values);

    public float ReadFloat(ushort address)
    {
        var registers = Read(address, 2);
        // Register 0 holds the low 16 bits. For example, {0x0000, 0x3FC0} joins to 0x3FC00000,
        // whose bytes reinterpret as 1.5f.
        return BitConverter.ToSingle(BitConverter.GetBytes(registers[0] | (uint)registers[1] << 16));
    }

    public static ushort[] Float(float value)
    {
        var bytes = BitConverter.GetBytes(value);
        // The word order matches ReadFloat, so writing Float(x) and reading it back with ReadFloat
        // returns x.
        return new[] { (ushort)(bytes[0] | bytes[1] << 8), (ushort)(bytes[2] | bytes[3] << 8) };
    }

    public void Dispose()
    {
        _client.Dispose();
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}
