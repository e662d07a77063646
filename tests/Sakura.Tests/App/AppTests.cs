/*
 * Integration tests that drive the app in normal mode through the NormalModeFixture's shared
 * factory and database, mostly over its in-memory test server, with signed-in clients made by
 * CreateUserClientAsync where a route needs them. One test reaches into DI to change the shared
 * metrology settings and puts them back in a finally block, so the other tests in the class again
 * see the shipped settings. The last test starts its own factory under Kestrel over the same
 * database, because a dropped connection has to reach a real socket.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Maintenance.Interfaces;
using Sakura.Modules.Maintenance.Models;
using Sakura.Modules.Ws.Service;
using Sakura.Tests.Field;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// The app module's own calls in normal mode, the WebSocket and the metrology gate.
/// </summary>
public class AppTests : IClassFixture<NormalModeFixture>
{
    private readonly NormalModeFixture _fixture;

    public AppTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task VersionAndLogAnswerWithoutSignIn()
    {
        var client = _fixture.Factory.CreateClient();

        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(), await client.GetStringAsync("/api/app/version"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/app/log", SakuraFactory.Json(new { message = "a client error" }))).StatusCode);
    }

    [Fact]
    public async Task GlossaryGivesTheStartUpBundleToASignedInUser()
    {
        // Without a sign-in the glossary route gives 401, so the same call by the operator client
        // below shows that the bundle depends on authentication.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _fixture.Factory.CreateClient().GetAsync("/api/app/glossary")).StatusCode);
        var client = await _fixture.Factory.CreateUserClientAsync("glossary", "glossary1", UserRole.Operator);

        var glossary = JObject.Parse(await client.GetStringAsync("/api/app/glossary"));

        Assert.Equal(6, glossary["alarmPriorities"]!.Count());
        Assert.Contains(glossary["templateReports"]!, u => (string)u["name"] == "Базовый шаблон (html)");
        Assert.Contains(glossary["eventActions"]!, u => (string)u["text"] == "Выполнен вход");
        foreach (var key in new[] { "documentTypes", "fuelTypes", "unitTypes", "units", "entityHierarchy", "dashboards", "instructions", "trendMeta", "glossaryByMeta", "symbols" })
        {
            Assert.NotNull(glossary[key]);
        }
    }

    [Fact]
    public async Task ResourceMetaDescribesTheGlossaryModels()
    {
        var client = await _fixture.Factory.CreateUserClientAsync("meta", "meta123", UserRole.Operator);

        var meta = JArray.Parse(await client.GetStringAsync("/api/resource/meta"));

        Assert.Equal(9, meta.Count);
        var user = meta.Single(u => (int)u["resource"] == 10);
        Assert.Contains(user["attributes"]!, u => (string)u["name"] == "Name" && (string)u["type"] == "String");
    }

    [Fact]
    public async Task AWebSocketSubscribedToATopicReceivesWhatIsEmittedOnIt()
    {
        var users = await _fixture.Factory.CreateUserClientAsync("ws", "ws1234", UserRole.Operator);
        using var socket = await _fixture.Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(_fixture.Factory.Server.BaseAddress, "/ws"), default);
        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"subscribe\":\"e\"}"), WebSocketMessageType.Text, true, default);

        // A sign-in is an event; sign in until the subscription has been taken.
        var buffer = new byte[4096];
        // A single receive is started before the loop, so an event that arrives between two
        // sign-ins is still caught, and each pass waits at most 200 ms before signing in again.
        var receive = socket.ReceiveAsync(buffer, default);
        while (!receive.IsCompleted)
        {
            await _fixture.Factory.LoginAsync("ws", "ws1234");
            await Task.WhenAny(receive, Task.Delay(200));
        }

        // Only the first frame is read, up to the 4096-byte buffer, and the Count it returns
        // limits the UTF-8 decode to the bytes actually received.
        var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, (await receive).Count));
        Assert.Equal("e", (string)message["topic"]);
        Assert.Equal("Login", (string)message["data"]);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
    }

    [Fact]
    public async Task TheMetrologyGateAnswers510WithoutTheLibraryAnd511ForAWrongHash()
    {
        var client = _fixture.Factory.CreateClient();
        var options = _fixture.Factory.Services.GetRequiredService<IWritableOptions<AppSettings>>();
        // The shipped settings are kept first, so that the finally block can restore them for the
        // other tests that share this fixture.
        var shipped = options.Value.MetrologySettings;
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/app/version")).StatusCode);

            // A library path that does not exist makes the gate answer every call, including the
            // anonymous version call, with 510.
            options.Update(u => u.MetrologySettings.Library = "missing.lib");
            Assert.Equal(510, (int)(await client.GetAsync("/api/app/version")).StatusCode);

            // The shipped library is kept and only the hash is replaced, so the gate now answers
            // with 511 instead of 510.
            options.Update(u => u.MetrologySettings = new MetrologySettings { Library = shipped.Library, Hash = new string('0', 64) });
            Assert.Equal(511, (int)(await client.GetAsync("/api/app/version")).StatusCode);
        }
        finally
        {
            options.Update(u => u.MetrologySettings = shipped);
        }
    }

    [Fact]
    public async Task MaintenanceIsDoneOnlyWhenDue()
    {
        using var scope = _fixture.Factory.Services.CreateScope();
        var maintenance = scope.ServiceProvider.GetRequiredService<IMaintenanceService>();

        // Period2 is set to 30 and is then marked done at once, so maintenance is not due right
        // after, and Reject has to throw.
        await maintenance.UpdateAsync(new MaintenanceSettingsModel { Period2 = 30 }, null);
        await maintenance.Done(null);

        await Assert.ThrowsAsync<NotTimeFormMaintenanceException>(() => maintenance.Reject(null));
        var settings = (MaintenanceSettingsModel)await maintenance.GetAsync();
        Assert.Equal(30, settings.Period2);
        // Only period 2 has been marked done, so the Done map holds that single key.
        Assert.Equal([2], settings.Done.Keys);
    }

    [Fact]
    public async Task AWebSocketDroppedWithoutACloseFrameLeavesTheConnections()
    {
        // Over a real server, whose socket sees the drop as the network shows it.
        using var root = new TestContentRoot(u => u["Connection"] = _fixture.Database.ConnectionString);
        await using var factory = new SakuraFactory(root.Path);
        // Port 0 lets Kestrel pick a free port, and the address it actually bound is then read
        // from IServerAddressesFeature.
        factory.UseKestrel(0);
        factory.StartServer();
        var address = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var service = factory.Services.GetRequiredService<WebSocketManagerService>();
        // Reflection reads the service's private _sockets dictionary to count open connections, so
        // this breaks if that field is renamed or changes type.
        var connections = (ConcurrentDictionary<string, WebSocket>)typeof(WebSocketManagerService).GetField("_sockets", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(address.Replace("http", "ws") + "/ws"), default);
        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"subscribe\":\"e\"}"), WebSocketMessageType.Text, true, default);
        // The test waits until the server has registered the socket, because Count only reaches 1
        // after the upgrade has been handled.
        await FieldFixture.WaitAsync(() => Task.FromResult(connections.Count == 1), 10);

        // Abort drops the connection without a close handshake, so the server sees only the
        // network drop and must still remove the entry.
        socket.Abort();

        await FieldFixture.WaitAsync(() => Task.FromResult(connections.IsEmpty), 10);
        Assert.Empty(connections);
    }
}
