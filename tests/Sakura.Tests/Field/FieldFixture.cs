using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Field;

/// <summary>
/// A test class's own device stand-in, database and program, the program configured by an
/// init.json that points a unit at the stand-in; an administrator-operator signed in with its
/// operator shift open; what reaches the operation handlers is recorded.
/// </summary>
public class FieldFixture : IAsyncLifetime
{
    public DeviceProcess Device { get; private set; }
    public TestDatabase Database { get; private set; }
    public TestContentRoot ContentRoot { get; private set; }
    public FieldFactory Factory { get; private set; }
    public HttpClient Client { get; private set; }
    public Dictionary<string, int> Ids { get; } = new();
    public int UnitId { get; private set; }

    protected virtual string[] DeviceOptions => new[] { "--fill-seconds", "2", "--clock-offset", "-3600" };

    public virtual async Task InitializeAsync()
    {
        Device = new DeviceProcess(DeviceOptions);
        Database = await TestDatabase.CreateAsync();
        ContentRoot = new TestContentRoot(u => u["Connection"] = Database.ConnectionString);
        // Written before the factory is built, so init.json is already in the content root when
        // the host first starts.
        await File.WriteAllTextAsync(Path.Combine(ContentRoot.Path, "init.json"), FieldConfig.InitJson(Device.Port));
        Factory = new FieldFactory(ContentRoot.Path);
        // CreateUserClientAsync touches Services, which starts the host; the shift is opened with
        // this same client just after.
        Client = await Factory.CreateUserClientAsync("field", "Field-pass-1", UserRole.Administrator, UserRole.Operator);
        (await Client.PostAsync("/api/operator-shift", null)).EnsureSuccessStatusCode();

        // A later entity with the same name overwrites the earlier id; UnitId ends as the unitId
        // of the last entity listed, and stays 0 if the list is empty.
        foreach (var entity in JArray.Parse(await Client.GetStringAsync("/api/Entity")))
        {
            Ids[(string)entity["name"]] = (int)entity["id"];
            UnitId = (int)entity["unitId"];
        }
    }

    public async Task SetUnitStateAsync(string state) =>
        await OkAsync(Client.PutAsync($"/api/unit/{UnitId}/state?state={state}", null));

    /// <summary>The answer's body, after checking it is a success (else its body is the message).</summary>
    public static async Task<string> OkAsync(Task<HttpResponseMessage> request)
    {
        using var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        // On failure the message reads like "404: " followed by the body.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return body;
    }

    /// <summary>The last data of an entity, as GET api/entity-control/{id}/status gives it.</summary>
    public async Task<JObject> StatusAsync(string name) =>
        JObject.Parse(await Client.GetStringAsync($"/api/entity-control/{Ids[name]}/status"));

    /// <summary>Polls until the condition holds (the unit polls once a second).</summary>
    public static async Task WaitAsync(Func<Task<bool>> condition, int seconds = 15)
    {
        // The condition is always checked once before the deadline is; between failed checks it
        // waits 200 ms.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.Now > until) throw new TimeoutException();
            await Task.Delay(200);
        }
    }

    /// <summary>Whether some unit still writes the loading arm's cycle counter (register 0) each poll.</summary>
    public static async Task PollingAsync(DeviceProcess device, bool expected)
    {
        // Each try reads register 0 twice, 1.5 s apart: with expected true it passes once the
        // value changed, with false once it stayed the same.
        await WaitAsync(async () =>
        {
            var before = device.Read(0, 1)[0];
            await Task.Delay(1500);
            return (device.Read(0, 1)[0] != before) == expected;
        }, 30);
    }

    /// <summary>A WebSocket client of the program subscribed to the topics, collecting what arrives.</summary>
    public async Task<(WebSocket Socket, ConcurrentQueue<JObject> Messages)> SubscribeAsync(params string[] topics)
    {
        // Connects to the in-memory test server's "ws" path, so no real network port is used.
        var socket = await Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(Factory.Server.BaseAddress, "ws"), CancellationToken.None);
        var messages = new ConcurrentQueue<JObject>();
        foreach (var topic in topics)
        {
            // One subscribe message per topic, all sent before the receive loop starts.
            await socket.SendAsync(Encoding.UTF8.GetBytes($$"""{"subscribe":"{{topic}}"}"""), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        // Not awaited: this loop fills the queue in the background until the socket leaves the
        // Open state.
        _ = Task.Run(async () =>
        {
            // Frames of one message are stacked into this 1 MiB buffer at offset count until
            // EndOfMessage, then parsed as a whole.
            var buffer = new byte[1 << 20];
            while (socket.State == WebSocketState.Open)
            {
                var count = 0;
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    count += result.Count;
                } while (!result.EndOfMessage);
                // Any message that fails to parse as a JSON object is dropped.
                try { messages.Enqueue(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count))); } catch (Exception) { }
            }
        });
        return (socket, messages);
    }

    public async Task DisposeAsync()
    {
        // The host goes first, before the device, files and database it uses.
        await Factory.DisposeAsync();
        Device.Dispose();
        ContentRoot.Dispose();
        await Database.DisposeAsync();
    }
}

/// <summary>The program with a recorder of what reaches the operation handlers.</summary>
public class FieldFactory : SakuraFactory
{
    public HandlerRecorder Recorder { get; } = new();

    public FieldFactory(string contentRoot) : base(contentRoot)
    {
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Registered after the program's own services, so resolving any of these three handler
        // types gives the recorder.
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton<IHubHandler<AsnEndFillingDto>>(Recorder);
            services.AddSingleton<IHubHandler<AsnSyncFillingDto>>(Recorder);
            services.AddSingleton<IHubHandler<AdditiveEndFillingDto>>(Recorder);
        });
    }
}

/// <summary>
/// One instance serves all three handler types; each Handle only queues the payload and completes
/// at once.
/// </summary>
public class HandlerRecorder : IHubHandler<AsnEndFillingDto>, IHubHandler<AsnSyncFillingDto>, IHubHandler<AdditiveEndFillingDto>
{
    public ConcurrentQueue<object> Received { get; } = new();

    public Task Handle(AsnEndFillingDto payload) { Received.Enqueue(payload); return Task.CompletedTask; }

    public Task Handle(AsnSyncFillingDto payload) { Received.Enqueue(payload); return Task.CompletedTask; }

    public Task Handle(AdditiveEndFillingDto payload) { Received.Enqueue(payload); return Task.CompletedTask; }
}
