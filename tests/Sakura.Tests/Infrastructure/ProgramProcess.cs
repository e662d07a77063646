using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Sakura.Tests.Infrastructure;

/// <summary>
/// The program started as its own process, as the README starts it, on a free port of
/// 127.0.0.1 and a content root of its own: for what restarts the host.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public HttpClient Client { get; }

    public ProgramProcess(string contentRoot)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Sakura.dll"), "--contentRoot", contentRoot, "--urls", $"http://127.0.0.1:{port}" })
        {
            start.ArgumentList.Add(argument);
        }
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// Waits until the program has started the given number of times and answers.
    /// </summary>
    public async Task WaitStartedAsync(int times = 1)
    {
        var until = DateTime.Now.AddSeconds(60);
        while (DateTime.Now < until)
        {
            if (System.Text.RegularExpressions.Regex.Matches(Output, "Application started").Count >= times)
            {
                return;
            }
            await Task.Delay(200);
        }
        throw new TimeoutException(Output);
    }

    public void Dispose()
    {
        Client.Dispose();
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
        _process.Dispose();
    }
}
