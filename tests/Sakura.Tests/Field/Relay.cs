using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Sakura.Tests.Field;

/// <summary>
/// A TCP relay on a free port of 127.0.0.1 to the device stand-in, whose connections the test can
/// cut, as a link that drops would.
/// </summary>
public sealed class Relay : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentQueue<TcpClient> _clients = new();
    private int _accepted;

    public int Port { get; }

    /// <summary>Connections accepted so far.</summary>
    public int Accepted => Volatile.Read(ref _accepted);

    public Relay(int target)
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient inbound;
                try { inbound = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                var outbound = new TcpClient();
                await outbound.ConnectAsync(IPAddress.Loopback, target);
                _clients.Enqueue(inbound);
                _clients.Enqueue(outbound);
                Interlocked.Increment(ref _accepted);
                _ = inbound.GetStream().CopyToAsync(outbound.GetStream()).ContinueWith(_ => outbound.Close());
                _ = outbound.GetStream().CopyToAsync(inbound.GetStream()).ContinueWith(_ => inbound.Close());
            }
        });
    }

    /// <summary>Closes every connection made so far; new ones are still accepted.</summary>
    public void Cut()
    {
        while (_clients.TryDequeue(out var client))
        {
            client.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        Cut();
    }
}
