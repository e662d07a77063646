/*
 * Exercises integrations of each type through the HTTP API of the shared in-process host. It
 * covers create, list, read, change and delete by administrators and refusals for operators. It
 * also covers the bearer token that a type 2 integration generates, type 4 HTTP notifications
 * caught by a local listener, and the type 0 Modbus TCP slave read by a master client. FreePort,
 * CreateAsync and WaitForAsync are internal so that other test classes can reuse them. Each test
 * creates its own administrator with a random name, so tests sharing the database do not clash.
 * The last test runs the program as a separate process, because it restarts the host.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Modbus.Device;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common.Manager;
using Sakura.Core.Dto;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Modules.Glossary.Driver.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Integration;

/// <summary>
/// Integrations through the program's API: their CRUD, the REST token one of them hands out, the
/// HTTP notifications and the Modbus mirror.
/// </summary>
public class IntegrationTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// The shared fixture; its factory creates the clients and gives access to the host's services.
    /// </summary>
    private readonly NormalModeFixture _fixture;

    public IntegrationTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Creates a new administrator on each call. The random eight-character hex suffix keeps the
    /// names unique across tests sharing the fixture.
    /// </summary>
    private Task<HttpClient> AdminAsync() =>
        _fixture.Factory.CreateUserClientAsync("admin" + Guid.NewGuid().ToString("N")[..8], "Secret12", UserRole.Administrator);

    /// <summary>
    /// Binds a loopback listener to port 0 so the operating system picks a free port, reads the
    /// number it got, and releases the port at once so that the caller can bind it.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Posts an active integration of the given type and fails the test unless the answer is 200.
    /// It returns the created record with its id and its stored config.
    /// </summary>
    internal static async Task<JObject> CreateAsync(HttpClient client, int type, string description, object config)
    {
        var response = await client.PostAsync("/api/integration", SakuraFactory.Json(new { type, description, isActual = true, config }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EachTypeIsCreatedListedReadChangedAndDeletedByAdministrators()
    {
        var admin = await AdminAsync();
        // One valid config per type, in type order 0 to 4, so the loop below uses the array index
        // as the type. Type 0 takes a free port so that its slave can start.
        var configs = new object[]
        {
            new { ModbusId = 1, Type = 0, IpAddress = "127.0.0.1", Port = FreePort(), Map = new[] { new { EntityId = 1, Offset = 0, MemoryType = 1 } } },
            new { Connection = new { Type = 0, Server = "127.0.0.1", Port = 5432, Username = "u", Password = "p", Database = "d" }, Groups = Array.Empty<object>() },
            new { Token = "given" },
            new { Server = "http://127.0.0.1:1", Token = "t", Period = 1, Groups = Array.Empty<object>() },
            new { Type = 0, Groups = new[] { new { Event = "AddCar", HttpMethod = "GET", Url = "http://127.0.0.1:1/?m=${message}" } } },
        };

        for (var type = 0; type < configs.Length; type++)
        {
            var created = await CreateAsync(admin, type, "crud " + type, configs[type]);
            var id = (int)created["id"];
            Assert.Equal(type, (int)created["type"]);
            // Only type 2 gets a generated token longer than 20 characters. Type 3 sends the token
            // "t" and the others send none, so for them the pattern is false.
            Assert.Equal(type == 2, (string)created["config"]["Token"] is { Length: > 20 });

            var list = JArray.Parse(await admin.GetStringAsync("/api/integration"));
            Assert.Contains(list, u => (int)u["id"] == id);
            var single = JObject.Parse(await admin.GetStringAsync($"/api/integration/{id}"));
            Assert.Equal("crud " + type, (string)single["description"]);

            // The update sends the same config but a new description and isActual set to false.
            var changed = await admin.PutAsync($"/api/integration/{id}",
                SakuraFactory.Json(new { type, description = "changed " + type, isActual = false, config = configs[type] }));
            Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
            single = JObject.Parse(await admin.GetStringAsync($"/api/integration/{id}"));
            Assert.Equal("changed " + type, (string)single["description"]);
            Assert.False((bool)single["isActual"]);
            // A REST integration keeps the token it was handed, whatever config comes in.
            Assert.True(JToken.DeepEquals(type == 2 ? created["config"] : JToken.FromObject(configs[type]), single["config"]), single.ToString());

            // Deletion answers 204 and removes the record from the list.
            Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/integration/{id}")).StatusCode);
            list = JArray.Parse(await admin.GetStringAsync("/api/integration"));
            Assert.DoesNotContain(list, u => (int)u["id"] == id);
        }
    }

    [Fact]
    public async Task OnlyAdministratorsManageAndAMissingOneIsNotFound()
    {
        var admin = await AdminAsync();
        var operatorClient = await _fixture.Factory.CreateUserClientAsync("oper" + Guid.NewGuid().ToString("N")[..8], "Secret12", UserRole.Operator);

        // Operators are refused with 403 on list, create and test-connection. For an administrator
        // a missing id gives 404 on both PUT and DELETE.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.GetAsync("/api/integration")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsync("/api/integration", SakuraFactory.Json(new { type = 2, description = "x", config = new { } }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync("/api/integration/999999", SakuraFactory.Json(new { type = 2, description = "x", config = new { } }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/integration/999999")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.GetAsync("/api/integration/sync-sakura/test-connection?Server=http://127.0.0.1:1&Token=t")).StatusCode);
    }

    [Fact]
    public async Task ARestTokenSignsInUntilItsIntegrationIsDeactivatedOrDeleted()
    {
        var admin = await AdminAsync();
        // An empty config is enough, because the program generates the token itself.
        var created = await CreateAsync(admin, 2, "rest", new { });
        var id = (int)created["id"];
        // A client with no login, carrying only the integration's token as a bearer.
        var rest = _fixture.Factory.CreateClient();
        rest.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)created["config"]["Token"]);

        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/auth/current")).StatusCode);
        // The token's rights reach the integration list, which operators are refused.
        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/integration")).StatusCode);
        // Its service user signs in with no password that can be guessed from the integration.
        Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Factory.CreateClient().PostAsync("/api/auth/login",
            SakuraFactory.Json(new { name = "Интеграция rest", password = $"Интеграция {id}" }))).StatusCode);

        // Deactivation takes effect at once: the very next request with the token answers 401.
        await admin.PutAsync($"/api/integration/{id}", SakuraFactory.Json(new { type = 2, description = "rest", isActual = false, config = new { } }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await rest.GetAsync("/api/auth/current")).StatusCode);

        // Reactivating the same integration makes the same token valid again, so the update does
        // not replace the token.
        await admin.PutAsync($"/api/integration/{id}", SakuraFactory.Json(new { type = 2, description = "rest", isActual = true, config = new { } }));
        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/auth/current")).StatusCode);

        await admin.DeleteAsync($"/api/integration/{id}");
        // Deletion revokes the token the same way deactivation does.
        Assert.Equal(HttpStatusCode.Unauthorized, (await rest.GetAsync("/api/auth/current")).StatusCode);
    }

    /// <summary>
    /// Checks the condition, and while it is false waits 100 ms and checks again. The test fails
    /// with the given text once 10 seconds of local clock time have passed. A condition that is
    /// already true returns without any wait.
    /// </summary>
    internal static async Task WaitForAsync(Func<bool> condition, string what)
    {
        for (var until = DateTime.Now.AddSeconds(10); !condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.Now < until, what);
        }
    }

    [Fact]
    public async Task SubscribedEventsAreSentToTheUrlWithTheMessageUntilTheIntegrationIsDeleted()
    {
        var admin = await AdminAsync();
        // Its Url is where the notifications are sent, and Messages holds the texts that arrived
        // there.
        using var listener = new NotificationListener();
        var created = await CreateAsync(admin, 4, "notify", new
        {
            Type = 0,
            Groups = new[]
            {
                new { Event = "AddUser", HttpMethod = "GET", Url = listener.Url + "?m=${message}" },
                // Nothing listens there: the failure becomes an integration error, itself sent.
                new { Event = "AddUser", HttpMethod = "GET", Url = $"http://127.0.0.1:{FreePort()}/?m=${{message}}" },
                new { Event = "ErrorIntegration", HttpMethod = "GET", Url = listener.Url + "?m=${message}" },
                // The failed notice of that error is not an error to notice again.
                new { Event = "ErrorIntegration", HttpMethod = "GET", Url = $"http://127.0.0.1:{FreePort()}/?m=${{message}}" },
            }
        });

        // One user creation fires AddUser towards two URLs, the listener and a port where nothing
        // listens.
        var user = new { name = "notified user", password = "Secret12", roles = new[] { "Operator" }, isActual = true };
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/user", SakuraFactory.Json(user))).StatusCode);
        // Two messages are expected: the user notice and the ErrorIntegration notice caused by the
        // failed URL.
        await WaitForAsync(() => listener.Messages.Count >= 2, "two notifications");
        Assert.Contains("Пользователь: <b>notified user</b>", listener.Messages);
        // The error notice starts with the bold header and the integration's description, and the
        // length check requires some detail after that prefix.
        Assert.Contains(listener.Messages, u => u.StartsWith("<b>Notification</b> (notify). ") && u.Length > 30);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/integration/{created["id"]}")).StatusCode);
        var count = listener.Messages.Count;
        // The anonymous object is copied with only its name changed, so the new user differs from
        // the first.
        await admin.PostAsync("/api/user", SakuraFactory.Json(user with { name = "unnoticed user" }));
        // A fixed wait, after which the count must not have grown: with the integration deleted,
        // nothing is sent.
        await Task.Delay(300);
        Assert.Equal(count, listener.Messages.Count);
    }

    [Fact]
    public async Task AModbusMasterReadsTheEntityDataAndTheOperationsCarAndDriver()
    {
        var admin = await AdminAsync();
        // Events are emitted straight into the HubManager, so no real ASN or driver is needed.
        var hub = _fixture.Factory.Services.GetRequiredService<HubManager>();
        var port = FreePort();
        // An entity id that exists only in the emitted events.
        const int entityId = 4242;
        // Two map entries for one entity, MemoryType 1 at offset 10 and MemoryType 0 at offset 0.
        // Below, holding registers are read from 10 and input registers from 0, and both must hold
        // the same block.
        var created = await CreateAsync(admin, 0, "mirror", new
        {
            ModbusId = 1, Type = 0, IpAddress = "127.0.0.1", Port = port,
            Map = new[] { new { EntityId = entityId, Offset = 10, MemoryType = 1 }, new { EntityId = entityId, Offset = 0, MemoryType = 0 } }
        });

        // The connection is made right after creation, so the slave is already listening when
        // CreateAsync returns.
        using var client = new TcpClient("127.0.0.1", port);
        var master = ModbusIpMaster.CreateIp(client);
        // The operation started on the ASN names the car and driver; the longest text fills all 15 registers.
        var driver = "Константинопольский Александр Владимирович";
        hub.Emit(new AsnCreateOperationDto(new AsnModel { Id = entityId },
            new TaskOutModel { Car = new CarModel { Number = "А123ВС77", TrailerNumber = "ПР1234" }, Driver = new DriverModel { Name = driver } }));

        // Registers the provider that makes code page 1251 available to GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The expected block is the three entity values, then the car number, the trailer number
        // and the driver name, each encoded in code page 1251 into a 15-register field and padded
        // with zeros. For example, the 8-character car number gives 8 bytes and fills 4 registers,
        // leaving 11 at zero. The driver name is cut to 30 characters, which gives 30 bytes and
        // exactly 15 registers. In all, 3 + 45 = 48 registers.
        var expected = new ushort[] { 7, 8, 9 }
            .Concat(new[] { "А123ВС77", "ПР1234", driver[..30] }.SelectMany(u =>
            {
                var registers = new ushort[15];
                var bytes = Encoding.GetEncoding(1251).GetBytes(u);
                Buffer.BlockCopy(bytes, 0, registers, 0, bytes.Length);
                return registers;
            }))
            .ToArray();
        await WaitForAsync(() =>
        {
            // A slave skips writes until a master is connected, so the update is sent again until read.
            hub.Emit(new EntityUpdatedDto(new EntityModel { Id = entityId }, null, new ushort[] { 7, 8, 9 }));
            // Each attempt reads 48 holding registers of slave 1 starting at address 10.
            return master.ReadHoldingRegisters(1, 10, (ushort)expected.Length).SequenceEqual(expected);
        }, "the mirrored registers");
        // The input registers from address 0, served through the second map entry, hold the same
        // block.
        Assert.Equal(expected, master.ReadInputRegisters(1, 0, (ushort)expected.Length));

        await admin.DeleteAsync($"/api/integration/{created["id"]}");
        // After deletion the slave is stopped, so a connection to its port is refused.
        await Assert.ThrowsAnyAsync<SocketException>(async () => await new TcpClient().ConnectAsync("127.0.0.1", port));

        // One that could not start, its port being taken, is not started by its deletion.
        var busy = new TcpListener(IPAddress.Loopback, port);
        busy.Start();
        var idle = await CreateAsync(admin, 0, "busy", new { ModbusId = 1, Type = 0, IpAddress = "127.0.0.1", Port = port, Map = new[] { new { EntityId = entityId, Offset = 0, MemoryType = 1 } } });
        // The port is freed before the deletion, so a listener found after the delete could only
        // have been started by the deletion.
        busy.Stop();
        await admin.DeleteAsync($"/api/integration/{idle["id"]}");
        await Assert.ThrowsAnyAsync<SocketException>(async () => await new TcpClient().ConnectAsync("127.0.0.1", port));
    }

    [Fact]
    public async Task IntegrationsStartWithTheProgramAndModbusSlavesBelongToTheRestartedHost()
    {
        // A separate process, because the restart endpoint restarts the host it runs in.
        await using var program = await SignedInProgramProcess.StartAsync();
        var port = FreePort();
        var created = await CreateAsync(program.Client, 0, "restarted", new
        {
            ModbusId = 1, Type = 0, IpAddress = "127.0.0.1", Port = port, Map = new[] { new { EntityId = 1, Offset = 0, MemoryType = 1 } }
        });
        // A notification config without groups is kept, and keeps nothing else from starting.
        var notification = await CreateAsync(program.Client, 4, "no groups", new { Type = 0, Groups = Array.Empty<object>() });
        // A change to a config that has no Groups at all also answers 200.
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PutAsync($"/api/integration/{notification["id"]}",
            SakuraFactory.Json(new { type = 4, description = "no groups", isActual = true, config = new { Type = 0 } }))).StatusCode);

        using var anonymous = new HttpClient { BaseAddress = program.Client.BaseAddress };
        // Without a token, the restart endpoint answers 404 rather than 401.
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.PostAsync("/api/service/restart", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PostAsync("/api/service/restart", null)).StatusCode);
        // Waits for the process's second start, the one after the restart.
        await program.Program.WaitStartedAsync(2);
        using (var client = new TcpClient("127.0.0.1", port))
        {
            // The slave answers as id 1, and register 0 reads 0 because no entity value has been
            // sent.
            Assert.Equal(new ushort[] { 0 }, ModbusIpMaster.CreateIp(client).ReadHoldingRegisters(1, 0, 1));
        }

        // The slave answering is the restarted host's: deactivating the integration closes the port.
        await program.Client.PutAsync($"/api/integration/{created["id"]}",
            SakuraFactory.Json(new { type = 0, description = "restarted", isActual = false, config = created["config"] }));
        await Assert.ThrowsAnyAsync<SocketException>(async () => await new TcpClient().ConnectAsync("127.0.0.1", port));
    }
}
