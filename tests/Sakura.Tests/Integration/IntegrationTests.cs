using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Integration;

/// <summary>
/// Integrations through the program's API: their CRUD and the REST token one of them hands out.
/// </summary>
public class IntegrationTests : IClassFixture<NormalModeFixture>
{
    private readonly NormalModeFixture _fixture;

    public IntegrationTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    private Task<HttpClient> AdminAsync() =>
        _fixture.Factory.CreateUserClientAsync("admin" + Guid.NewGuid().ToString("N")[..8], "Secret12", UserRole.Administrator);

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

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
            Assert.Equal(type == 2, (string)created["config"]["Token"] is { Length: > 20 });

            var list = JArray.Parse(await admin.GetStringAsync("/api/integration"));
            Assert.Contains(list, u => (int)u["id"] == id);
            var single = JObject.Parse(await admin.GetStringAsync($"/api/integration/{id}"));
            Assert.Equal("crud " + type, (string)single["description"]);

            var changed = await admin.PutAsync($"/api/integration/{id}",
                SakuraFactory.Json(new { type, description = "changed " + type, isActual = false, config = configs[type] }));
            Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
            single = JObject.Parse(await admin.GetStringAsync($"/api/integration/{id}"));
            Assert.Equal("changed " + type, (string)single["description"]);
            Assert.False((bool)single["isActual"]);
            // A REST integration keeps the token it was handed, whatever config comes in.
            Assert.True(JToken.DeepEquals(type == 2 ? created["config"] : JToken.FromObject(configs[type]), single["config"]), single.ToString());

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

        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.GetAsync("/api/integration")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsync("/api/integration", SakuraFactory.Json(new { type = 2, description = "x", config = new { } }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsync("/api/integration/999999", SakuraFactory.Json(new { type = 2, description = "x", config = new { } }))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/integration/999999")).StatusCode);
    }

    [Fact]
    public async Task ARestTokenSignsInUntilItsIntegrationIsDeactivatedOrDeleted()
    {
        var admin = await AdminAsync();
        var created = await CreateAsync(admin, 2, "rest", new { });
        var id = (int)created["id"];
        var rest = _fixture.Factory.CreateClient();
        rest.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)created["config"]["Token"]);

        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/auth/current")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/integration")).StatusCode);

        await admin.PutAsync($"/api/integration/{id}", SakuraFactory.Json(new { type = 2, description = "rest", isActual = false, config = new { } }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await rest.GetAsync("/api/auth/current")).StatusCode);

        await admin.PutAsync($"/api/integration/{id}", SakuraFactory.Json(new { type = 2, description = "rest", isActual = true, config = new { } }));
        Assert.Equal(HttpStatusCode.OK, (await rest.GetAsync("/api/auth/current")).StatusCode);

        await admin.DeleteAsync($"/api/integration/{id}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await rest.GetAsync("/api/auth/current")).StatusCode);
    }
}
