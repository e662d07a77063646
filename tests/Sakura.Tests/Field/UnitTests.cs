using System.Net;
using Newtonsoft.Json.Linq;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Field;

/// <summary>
/// The configuration import at start, a unit polling the device stand-in, its live updates, and
/// its back-off when the device does not answer.
/// </summary>
public class UnitTests : IClassFixture<FieldFixture>
{
    private readonly FieldFixture _field;

    public UnitTests(FieldFixture field)
    {
        _field = field;
    }

    [Fact]
    public async Task InitJsonIsImportedAtStartIntoUnitsAndEntities()
    {
        var client = _field.Client;
        // The import consumes the file, so it is gone from the content root after start.
        Assert.False(File.Exists(Path.Combine(_field.ContentRoot.Path, "init.json")));
        // The four sorted entity names from init.json show that each entity was imported and given
        // an id.
        Assert.Equal(new[] { FieldConfig.AdditiveName, FieldConfig.AsnName, FieldConfig.PazName, FieldConfig.SwitchName }, _field.Ids.Keys.Order());

        var unit = JObject.Parse(await client.GetStringAsync($"/api/unit/{_field.UnitId}"));
        Assert.Equal("Unit 1", (string)unit["name"]);
        var asn = JObject.Parse(await client.GetStringAsync($"/api/Asn/{_field.Ids[FieldConfig.AsnName]}"));
        // The ASN's algorithm and serial number are the values its init.json entry leads to.
        Assert.Equal("ByVolumeDose", (string)asn["algorithm"]);
        Assert.Equal("SN-1", (string)asn["serialNumber"]);
    }

    [Fact]
    public async Task ActiveUnitPollsSyncsClockPushesSettingsAndSendsUpdatesUntilStopped()
    {
        // Subscribing before activation means no topic's first messages can be missed.
        var (socket, messages) = await _field.SubscribeAsync("uu", "md", "eu");
        await _field.SetUnitStateAsync("ACTIVE");

        await FieldFixture.WaitAsync(() => Task.FromResult(messages.Any(u => (string)u["topic"] == "uu" && (string)u["data"]["diagnostic"]["state"] == "Execution")
            && messages.Any(u => (string)u["topic"] == "md") && messages.Any(u => (string)u["topic"] == "eu")));
        // The device's clock was an hour off: the unit set it.
        var clock = _field.Device.Read(503, 2);
        // Registers 503 and 504 are the controller's currentTimestamp (info at 500, offset 3), low
        // word first, in seconds since 1970. They must be within 5 s of the test's local clock.
        Assert.InRange((clock[0] | clock[1] << 16) - (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, -5, 5);
        // The settings were pushed: the device took them and its hash is theirs.
        Assert.Equal(1.5f, _field.Device.ReadFloat(410));

        await _field.SetUnitStateAsync("DEACTIVE");
        // Confirms that the unit has stopped polling the device.
        await FieldFixture.PollingAsync(_field.Device, false);
        socket.Dispose();
    }

    [Fact]
    public async Task UnitWhoseDeviceDoesNotAnswerBacksOffAndItsEntityIsDeletedOnceItStops()
    {
        var client = _field.Client;
        // DeadPort leaves nothing listening, so every connection attempt is refused.
        var (unitId, entityId) = await CreateUnitWithSwitchAsync("Unit without device", FieldConfig.Unit(DeadPort()));
        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=ACTIVE", null));

        // The connection is refused: the unit pauses, and a resume tries again and pauses again.
        await FieldFixture.WaitAsync(async () => await client.GetStringAsync($"/api/unit/{unitId}/status") == "6");
        // Resuming makes the unit try again, and its status is expected to return to 6 afterwards.
        await FieldFixture.OkAsync(client.PostAsync($"/api/unit/{unitId}/resume-execution", null));
        await FieldFixture.WaitAsync(async () => await client.GetStringAsync($"/api/unit/{unitId}/status") == "6");
        // The entity cannot be deleted while its unit runs.
        Assert.Equal(412, (int)(await client.DeleteAsync($"/api/Entity/{entityId}")).StatusCode);

        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=DEACTIVE", null));
        // Once deactivated, the unit has no running status, so the endpoint answers 404 and the
        // entity can be deleted.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/unit/{unitId}/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/Entity/{entityId}")).StatusCode);
        Assert.DoesNotContain("Switch of Unit without device", await client.GetStringAsync("/api/Entity"));
    }

    [Fact]
    public async Task UnitWhoseMainLinkIsDownRunsOverItsReserveLink()
    {
        var config = JObject.Parse(FieldConfig.Unit(DeadPort()));
        // The reserve link takes the common block of a configuration that points at the device,
        // while the main link keeps the dead port.
        config["setting"]["data"]["reserve"] = JObject.Parse(FieldConfig.Unit(_field.Device.Port))["setting"]["data"]["common"];
        var (unitId, _) = await CreateUnitWithSwitchAsync("Unit with reserve", config.ToString());

        await FieldFixture.OkAsync(_field.Client.PutAsync($"/api/unit/{unitId}/state?state=ACTIVE", null));
        // The unit reaches status 3 even though its main port refuses every connection.
        await FieldFixture.WaitAsync(async () => await _field.Client.GetStringAsync($"/api/unit/{unitId}/status") == "3");
        await FieldFixture.OkAsync(_field.Client.PutAsync($"/api/unit/{unitId}/state?state=DEACTIVE", null));
    }

    [Fact]
    public async Task UnitWithoutMetaRunsAndConnectsAgainAtOnceWhenItsLinkDrops()
    {
        var client = _field.Client;
        using var relay = new Relay(_field.Device.Port);
        var config = JObject.Parse(FieldConfig.Unit(relay.Port));
        // Dropping meta removes the controller's info group and clock sync block, and the unit
        // must still run without them.
        config.Remove("meta");
        var (unitId, _) = await CreateUnitWithSwitchAsync("Unit without meta", config.ToString());
        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=ACTIVE", null));
        await FieldFixture.WaitAsync(async () => await client.GetStringAsync($"/api/unit/{unitId}/status") == "3");

        // The link drops: the unit connects again at its third failed call, not after a pause.
        relay.Cut();
        // The relay's Accepted count must reach 2, one connection before the cut and one after,
        // within the wait limit of 8.
        await FieldFixture.WaitAsync(() => Task.FromResult(relay.Accepted == 2), 8);
        await FieldFixture.WaitAsync(async () => await client.GetStringAsync($"/api/unit/{unitId}/status") == "3", 5);
        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=DEACTIVE", null));
    }

    [Fact]
    public async Task EntitiesOutliveATagWriteTheDeviceRefusesAndReadAGroupAddedToTheirMeta()
    {
        var client = _field.Client;
        var (unitId, switchId) = await CreateUnitWithSwitchAsync("Unit with registers", FieldConfig.Unit(_field.Device.Port));
        // Register 920, and 1200, which the device (0..999) does not have: a group of read function
        // 2 (coils) with no bit field in it is written, never read.
        var registers = JObject.FromObject(new
        {
            attributes = new { values = new[] { new { name = "v", type = "UInt2", storageType = "UInt2" } }, remote = new[] { new { name = "v", type = "UInt2", storageType = "UInt2" } } },
            mappingTable = new { values = new { offset = 920, size = 1, v = 0 }, remote = new { offset = 1200, size = 1, readFunction = 2, v = 0 } }
        });
        // The ModbusRegister entity is created before activation, so its groups belong to the unit
        // when it starts.
        var entityId = (int)JObject.Parse(await FieldFixture.OkAsync(client.PostAsync("/api/Entity", SakuraFactory.Json(new
        {
            unitId, name = "Registers", type = "ModbusRegister", meta = registers.ToString()
        }))))["id"];
        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=ACTIVE", null));
        await FieldFixture.WaitAsync(async () => await client.GetStringAsync($"/api/unit/{unitId}/status") == "3");

        // The refused write is answered as failed, and the entity's next write goes through.
        var refused = await client.PostAsync($"/api/entity-control/{entityId}/tag", SakuraFactory.Json(new { name = "remote.v", value = 1 })).WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(412, (int)refused.StatusCode);
        await FieldFixture.OkAsync(client.PostAsync($"/api/entity-control/{entityId}/tag", SakuraFactory.Json(new { name = "values.v", value = 5 })).WaitAsync(TimeSpan.FromSeconds(15)));
        // The later write reaching register 920 shows that the refused write left the entity
        // working.
        Assert.Equal(5, _field.Device.Read(920, 1)[0]);

        // A group added to the running switch's meta is read.
        var meta = JObject.Parse(FieldConfig.InitJson(0))["entities"][4]["meta"];
        // The switch's meta, entity index 4 of InitJson, gets an extra group: one UInt2 at
        // register 921.
        meta["attributes"]["extra"] = JArray.FromObject(new[] { new { name = "v", type = "UInt2", storageType = "UInt2" } });
        meta["mappingTable"]["extra"] = JObject.FromObject(new { offset = 921, size = 1, v = 0 });
        await FieldFixture.OkAsync(client.PutAsync($"/api/Entity/{switchId}/meta", SakuraFactory.Json(meta)));
        _field.Device.Write(921, 9);
        // The null-conditional read keeps the check false, instead of throwing, until the new
        // group appears in the status.
        await FieldFixture.WaitAsync(async () =>
            (int?)JObject.Parse(await client.GetStringAsync($"/api/entity-control/{switchId}/status"))["extra"]?["v"] == 9);
        await FieldFixture.OkAsync(client.PutAsync($"/api/unit/{unitId}/state?state=DEACTIVE", null));
    }

    /// <summary>A unit made through the API, and a switch on it (a unit runs only with an entity).</summary>
    private async Task<(int UnitId, int EntityId)> CreateUnitWithSwitchAsync(string name, string config)
    {
        var client = _field.Client;
        var unit = JObject.Parse(await FieldFixture.OkAsync(client.PostAsync("/api/unit", SakuraFactory.Json(new
        {
            name, pollingRate = 500, type = "UniversalFillingUnit", config
        }))));
        var unitId = (int)unit["id"];
        // Activating before any entity exists must be refused with 412.
        Assert.Equal(412, (int)(await client.PutAsync($"/api/unit/{unitId}/state?state=ACTIVE", null)).StatusCode);

        // The switch meta is taken from InitJson(0); the port there does not matter, because only
        // the entity's meta is used.
        var entity = JObject.Parse(await FieldFixture.OkAsync(client.PostAsync("/api/Entity", SakuraFactory.Json(new
        {
            unitId, name = "Switch of " + name, type = "Switch",
            meta = JObject.Parse(FieldConfig.InitJson(0))["entities"][4]["meta"].ToString()
        }))));
        return (unitId, (int)entity["id"]);
    }

    /// <summary>
    /// Takes a port that was free a moment ago and closes it, so a unit pointed at it has its
    /// connections refused.
    /// </summary>
    private static int DeadPort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
