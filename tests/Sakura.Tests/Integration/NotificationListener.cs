using System.Collections.Concurrent;
using System.Net;

namespace Sakura.Tests.Integration;

/// <summary>
/// A local HTTP target of notification integrations: keeps the decoded "m" query value of each
/// request it answers.
/// </summary>
internal sealed class NotificationListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; } = $"http://127.0.0.1:{IntegrationTests.FreePort()}/";

    public ConcurrentQueue<string> Messages { get; } = new();

    public NotificationListener()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Messages.Enqueue(context.Request.QueryString["m"]);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
