/*
 * Checks that one instance pulls users, cars, fuel types, units with their entities and hierarchy,
 * and operations from another running instance. The source is a separate process with its own
 * database. It is filled through its API, and hierarchy edges and operations are written by SQL
 * straight into its tables. A type 2 integration there hands out the token that the local type 3
 * link then uses. Passes are run by calling the background service's private pass through
 * reflection, so each assertion follows a known number of passes. One source serves three passes
 * in a row, so each step depends on the data left by the ones before it.
 */
using System.Net;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Npgsql;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Integration.BackgroundServices;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Integration;

/// <summary>
/// The pull from another instance of the program, started as a process with a database of its
/// own and signed in with a REST token it handed out. The minute loop's pass is invoked directly.
/// </summary>
public class IntegrationSyncSakuraTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// The shared in-process host: its service container holds the sync background service, and its
    /// clients talk to the local instance.
    /// </summary>
    private readonly NormalModeFixture _fixture;

    public IntegrationSyncSakuraTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Runs one sync pass now. It takes the only registered IntegrationSyncSakuraBackgroundService
    /// among the hosted services and invokes its non-public instance method ProcessingAsync with no
    /// arguments, returning the task that method gives back. Single throws unless exactly one such
    /// service is registered.
    /// </summary>
    private Task SyncPassAsync()
    {
        var service = _fixture.Factory.Services.GetServices<IHostedService>().OfType<IntegrationSyncSakuraBackgroundService>().Single();
        return (Task)typeof(IntegrationSyncSakuraBackgroundService)
            .GetMethod("ProcessingAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, null);
    }

    /// <summary>
    /// Sends a request with an optional JSON body and fails the test on any non-success status,
    /// putting the method, URI, status code and body into the message. It returns the parsed body,
    /// or null when the body is empty.
    /// </summary>
    private static async Task<JToken> SendAsync(HttpClient client, HttpMethod method, string uri, object body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, uri) { Content = body == null ? null : SakuraFactory.Json(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {uri}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    /// <summary>
    /// Runs one SQL text, which may hold several statements, on a fresh connection to the given
    /// database and disposes the connection afterwards. The program's API is not involved.
    /// </summary>
    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds one INSERT for an operation on the given ASN with fixed values and the given
    /// ExternalNumber, which is the value the assertions read back. asnId is placed into the SQL as
    /// its text, so a JToken id of 12 becomes 12.
    /// </summary>
    private static string Operation(object asnId, int number) =>
        $"""INSERT INTO operation."Operation"("AsnId", "Type", "Algorithm", "StartTime", "EndTime", "Dose", "Volume", "ExternalNumber") VALUES ({asnId}, 0, 'ByVolumeDose', now(), now(), 100, 99.5, {number});""";

    [Fact]
    public async Task UsersCarsFuelTypesUnitsAndOperationsArePulledFromAnotherInstance()
    {
        // Disposal at the end of the test stops the source process and removes its database.
        await using var source = await SignedInProgramProcess.StartAsync();

        var car = await SendAsync(source.Client, HttpMethod.Post, "/api/car", new { brand = "MAN", number = "C333CC", isActual = true });
        await SendAsync(source.Client, HttpMethod.Post, "/api/fueltype", new { name = "AI-95", color = "#ff0000", isActual = true, config = new { density = 0.75 } });
        await SendAsync(source.Client, HttpMethod.Post, "/api/user", new { name = "source operator", password = "Secret12", roles = new[] { "Operator" }, isActual = true });
        var unit = await SendAsync(source.Client, HttpMethod.Post, "/api/unit", new { name = "Unit 1", pollingRate = 1000, config = "{}", type = 0 });
        // Two ASNs on one unit, but only ASN 2 gets the pump edge and the operations, so the copy
        // has to keep track of which entity is which.
        var asn1 = await SendAsync(source.Client, HttpMethod.Post, $"/api/unit/{unit["id"]}/asn", new { name = "ASN 1" });
        var asn2 = await SendAsync(source.Client, HttpMethod.Post, $"/api/unit/{unit["id"]}/asn", new { name = "ASN 2" });
        var pump = await SendAsync(source.Client, HttpMethod.Post, "/api/entity", new { unitId = unit["id"], name = "Pump 1", type = "Pump", setting = "{}", meta = "{}" });
        // Hierarchy edges and operations come from the field side: written straight into its database.
        await ExecuteAsync(source.Database.ConnectionString,
            $"""INSERT INTO system."EntityHierarchy"("ParentId", "ChildId") VALUES ({asn2["id"]}, {pump["id"]});""" + Operation(asn2["id"], 1) + Operation(asn2["id"], 2));
        // Only type 2 comes back with a generated Token in its config; the local link signs in to
        // the source with that token.
        var rest = await SendAsync(source.Client, HttpMethod.Post, "/api/integration", new { type = 2, description = "for the copy", isActual = true, config = new { } });
        var token = (string)rest["config"]["Token"];

        var admin = await _fixture.Factory.CreateUserClientAsync("local admin", "Secret12", UserRole.Administrator);
        // The source's base address without its trailing slash, used as the Server value of both
        // test-connection and the link.
        var server = source.Client.BaseAddress!.ToString().TrimEnd('/');
        // test-connection answers OK for the real token and BadRequest for a wrong one, and this
        // is checked before any link exists.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/integration/sync-sakura/test-connection?Server={server}&Token={token}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/integration/sync-sakura/test-connection?Server={server}&Token=wrong")).StatusCode);

        // On the first link every group tracks both created and updated records.
        var all = new[] { "TrackCreated", "TrackUpdate" };
        var link = await IntegrationTests.CreateAsync(admin, 3, "copy", new
        {
            Server = server, Token = token, Period = 1,
            Groups = new[] { "GlossaryUser", "GlossaryCar", "GlossaryFuelType", "GlossaryUnit", "ArchiveOperation" }
                .Select(u => new { Resource = u, SynchronizationType = all })
        });
        // The first pass pulls everything that already exists on the source.
        await SyncPassAsync();

        // Pulled records carry an externalId. For the car and the unit it equals the source id,
        // and that is how they are found here.
        Assert.Contains(await SendAsync(admin, HttpMethod.Get, "/api/user"), u => (string)u["name"] == "source operator" && u["externalId"] != null);
        var localCar = Assert.Single(await SendAsync(admin, HttpMethod.Get, "/api/car"), u => (string)u["externalId"] == (string)car["id"]);
        Assert.Equal("MAN", (string)localCar["brand"]);
        var fuelType = Assert.Single(await SendAsync(admin, HttpMethod.Get, "/api/fueltype"), u => (string)u["name"] == "AI-95");
        Assert.Equal(0.75, (double)fuelType["config"]["density"]);
        var localUnit = Assert.Single(await SendAsync(admin, HttpMethod.Get, "/api/unit"), u => (string)u["externalId"] == (string)unit["id"]);
        // Maps local entity names to local ids. Local ids differ from the source ids, so the
        // hierarchy and operation checks go through the names.
        var entities = localUnit["entities"].ToDictionary(u => (string)u["name"], u => (int)u["id"]);
        Assert.Equal(new[] { "ASN 1", "ASN 2", "Pump 1" }, entities.Keys.Order());
        Assert.Contains(await SendAsync(admin, HttpMethod.Get, "/api/entity/hierarchy"), u => (int)u["parentId"] == entities["ASN 2"] && (int)u["childId"] == entities["Pump 1"]);

        // Lists the local operations whose AsnId is the local id of ASN 2 and returns their
        // ExternalNumber values sorted. This also shows that the operations were attached to the
        // copied ASN and not to its source id.
        async Task<long[]> OperationNumbers() =>
            (await SendAsync(admin, HttpMethod.Get, $$"""/api/operation?Page=0&Size=100&OrderBy=Id&Filters=[{"Field":"AsnId","Operator":13,"Value":{{entities["ASN 2"]}}}]"""))["content"]
            .Select(u => (long)u["externalNumber"]).Order().ToArray();
        Assert.Equal(new long[] { 1, 2 }, await OperationNumbers());

        // The next pass takes what changed since: a new operation and a car changed on the source.
        await ExecuteAsync(source.Database.ConnectionString, Operation(asn2["id"], 3));
        // The brand is changed on the source through its API, so the pass must see it as an update
        // of an already pulled car.
        await SendAsync(source.Client, HttpMethod.Put, $"/api/car/{car["id"]}", new { brand = "Scania", number = "C333CC", isActual = true });
        // Second pass. Only operation 3 is new and is added next to 1 and 2. The car copy is
        // changed in place, and Single below would fail if a second copy had been added.
        await SyncPassAsync();
        Assert.Equal(new long[] { 1, 2, 3 }, await OperationNumbers());
        Assert.Equal("Scania", (string)Assert.Single(await SendAsync(admin, HttpMethod.Get, "/api/car"), u => (string)u["externalId"] == (string)car["id"])["brand"]);

        // A link that only updates takes the unit's new name, not its new entity nor that entity's edge.
        var pump2 = await SendAsync(source.Client, HttpMethod.Post, "/api/entity", new { unitId = unit["id"], name = "Pump 2", type = "Pump", setting = "{}", meta = "{}" });
        await ExecuteAsync(source.Database.ConnectionString, $"""INSERT INTO system."EntityHierarchy"("ParentId", "ChildId") VALUES ({asn1["id"]}, {pump2["id"]});""");
        await SendAsync(source.Client, HttpMethod.Put, $"/api/unit/{unit["id"]}", new { name = "Unit 1b", pollingRate = 1000, config = "{}", type = 0 });
        // The link's config is replaced with a single group, GlossaryUnit, tracking updates only.
        await SendAsync(admin, HttpMethod.Put, $"/api/integration/{link["id"]}", new
        {
            type = 3, description = "copy", isActual = true,
            config = new { Server = server, Token = token, Period = 1, Groups = new[] { new { Resource = "GlossaryUnit", SynchronizationType = new[] { "TrackUpdate" } } } }
        });
        await SyncPassAsync();
        localUnit = Assert.Single(await SendAsync(admin, HttpMethod.Get, "/api/unit"), u => (string)u["externalId"] == (string)unit["id"]);
        Assert.Equal("Unit 1b", (string)localUnit["name"]);
        // Still three entities, because Pump 2 was created on the source after the last pass.
        Assert.Equal(3, localUnit["entities"].Count());

        // Deactivating the REST integration on the source takes the access away.
        await SendAsync(source.Client, HttpMethod.Put, $"/api/integration/{rest["id"]}", new { type = 2, description = "for the copy", isActual = false, config = new { } });
        // With the REST integration inactive on the source, its token no longer signs in, so
        // test-connection answers BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/integration/sync-sakura/test-connection?Server={server}&Token={token}")).StatusCode);
    }
}
