using System.Net;
using Newtonsoft.Json.Linq;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Field;

/// <summary>
/// Entity and ASN records, generic device operations and the signal journal, on a running unit.
/// </summary>
[Collection(nameof(RunningUnitFixture))]
public class EntityTests
{
    private readonly RunningUnitFixture _field;
    private readonly HttpClient _client;

    public EntityTests(RunningUnitFixture field)
    {
        _field = field;
        _client = field.Client;
    }

    [Fact]
    public async Task EntityControlSyncsAndReadsSettingsRunsCommandsAndWritesTags()
    {
        // SettingsAt(400) puts the hash at 400, the trigger at 401 and the params block at 410.
        // After the sync, k, a Float4 at offset 0 of that block, lies in registers 410 and 411.
        var asn = _field.Ids[FieldConfig.AsnName];
        var setting = JObject.Parse(FieldConfig.SettingsAt(400));
        setting["data"]["params"]["k"] = 2.5;
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Entity/{asn}/settings", SakuraFactory.Json(setting)));
        Assert.Equal("true", await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{asn}/sync-settings", null)));
        Assert.Equal(2.5f, _field.Device.ReadFloat(410));
        // Reading the settings back from the device checks the round trip, not only the write.
        var read = JObject.Parse(await FieldFixture.OkAsync(_client.GetAsync($"/api/entity-control/{asn}/settings")));
        Assert.Equal(2.5, (double)read["params"]["k"]);

        var @switch = _field.Ids[FieldConfig.SwitchName];
        Assert.Equal("true", await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/switchChange", SakuraFactory.Json(new { value = 2 }))));
        Assert.Equal("true", await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/ackAlarm", SakuraFactory.Json(new { }))));
        // Register 900 is the switch's info group (offset 900, io at 0); after both commands the
        // test expects it to read 0x22.
        Assert.Equal(0x22, _field.Device.Read(900, 1)[0]);
        // The open command is expected to answer false, while the two commands before it answer
        // true.
        Assert.Equal("false", await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/open", SakuraFactory.Json(new { }))));

        await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/tag", SakuraFactory.Json(new { name = "info.sp", value = 42 })));
        // sp sits at offset 1 of the info group, so the write goes to register 901. It shows in
        // the status only after a later poll, so the test waits for it.
        await FieldFixture.WaitAsync(async () => (int?)(await _field.StatusAsync(FieldConfig.SwitchName))["info"]["sp"] == 42);
        Assert.Equal(0x22, (int)(await _field.StatusAsync(FieldConfig.SwitchName))["info"]["io"]);
        // A tag name without its group is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsync($"/api/entity-control/{@switch}/tag", SakuraFactory.Json(new { name = "sp", value = 1 }))).StatusCode);
    }

    [Fact]
    public async Task AsnRecordsAreListedUpdatedAndMovedBetweenWorkRepairAndVerification()
    {
        var id = _field.Ids[FieldConfig.AsnName];
        Assert.Contains(JArray.Parse(await _client.GetStringAsync("/api/Asn")), u => (int)u["id"] == id);
        var asn = JObject.Parse(await _client.GetStringAsync($"/api/Asn/{id}"));
        asn["installationName"] = "Bay 3";
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}", SakuraFactory.Json(asn)));
        Assert.Equal("Bay 3", (string)JObject.Parse(await _client.GetStringAsync($"/api/Asn/{id}"))["installationName"]);

        await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/state?state=Verification", null));
        // A move from Verification straight to Repair is refused with 412, so the record is put
        // back to Work before the repair calls.
        Assert.Equal(412, (int)(await _client.PutAsync($"/api/Asn/{id}/state?state=Repair", null)).StatusCode);
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/state?state=Work", null));
        var repaired = JObject.Parse(await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/repair", SakuraFactory.Json(new { message = "Pump seal", state = true }))));
        Assert.Equal("Pump seal", (string)repaired["reasonTransferToRepair"]);
        // Leaving repair with state false clears the reason to null; the empty message is not
        // stored.
        var work = JObject.Parse(await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/repair", SakuraFactory.Json(new { message = "", state = false }))));
        Assert.Null((string)work["reasonTransferToRepair"]);

        var fuelType = JObject.Parse(await FieldFixture.OkAsync(_client.PostAsync("/api/FuelType", SakuraFactory.Json(new { name = "Diesel", isActual = true }))));
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/fuel-type/{fuelType["id"]}", null));
        // An unknown fuel type id answers 404, and the Diesel type set above stays.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PutAsync($"/api/Asn/{id}/fuel-type/999999", null)).StatusCode);
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Asn/{id}/algorithm/ByMassDose", null));
        asn = JObject.Parse(await _client.GetStringAsync($"/api/Asn/{id}"));
        Assert.Equal("ByMassDose", (string)asn["algorithm"]);
        Assert.Equal("Diesel", (string)asn["fuelType"]["name"]);
        Assert.Equal(0, (int)asn["state"]);
    }

    [Fact]
    public async Task EntityRecordsAreListedEditedAndTheirMetaReachesTheRunningEntity()
    {
        var asn = _field.Ids[FieldConfig.AsnName];
        var @switch = _field.Ids[FieldConfig.SwitchName];
        // init.json yields four entities: the ASN, the additive, the PAZ and the switch. The
        // controller is the unit itself.
        Assert.Equal(4, JArray.Parse(await _client.GetStringAsync("/api/Entity")).Count);
        var entity = JObject.Parse(await _client.GetStringAsync($"/api/Entity/{@switch}"));
        Assert.Equal(_field.UnitId, (int)entity["unitId"]);
        // The additive is listed under the ASN, matching the ASN's children entry in init.json.
        Assert.Contains(JArray.Parse(await _client.GetStringAsync("/api/Entity/hierarchy")), u => (int)u["parentId"] == asn);
        Assert.Equal(FieldConfig.AdditiveName, (string)JArray.Parse(await _client.GetStringAsync($"/api/Entity/{asn}/children")).Single()["name"]);

        await FieldFixture.OkAsync(_client.PutAsync($"/api/Entity/{@switch}", SakuraFactory.Json(new { name = FieldConfig.SwitchName, config = "{\"panel\":1}" })));
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Entity/{@switch}/settings", SakuraFactory.Json(new { data = new { } })));
        // The setting is stored as the compact JSON text of the request body.
        Assert.Equal("{\"data\":{}}", (string)JObject.Parse(await _client.GetStringAsync($"/api/Entity/{@switch}"))["setting"]);
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Entity/{@switch}/default-settings", null));
        entity = JObject.Parse(await _client.GetStringAsync($"/api/Entity/{@switch}"));
        // Default settings clear the stored setting but leave the config put above.
        Assert.Null((string)entity["setting"]);
        Assert.Equal("{\"panel\":1}", (string)entity["config"]);

        // The meta reaches the running switch: an attribute added to it is read from the device.
        var meta = JObject.Parse((string)entity["meta"]);
        ((JArray)meta["Attributes"]["info"]).Add(JObject.FromObject(new { name = "setpoint", type = "UInt2", storageType = "UInt2" }));
        // Stored meta comes back with PascalCase keys. The new setpoint is mapped to offset 1 of
        // the info group, which is register 901, the same register sp reads.
        meta["MappingTable"]["info"]["setpoint"] = 1;
        await FieldFixture.OkAsync(_client.PutAsync($"/api/Entity/{@switch}/meta", SakuraFactory.Json(meta)));
        _field.Device.Write(901, 7);
        await FieldFixture.WaitAsync(async () => (int?)(await _field.StatusAsync(FieldConfig.SwitchName))["info"]["setpoint"] == 7);

        // While the unit runs, both deleting one of its entities and adding one to it are refused
        // with 412.
        Assert.Equal(412, (int)(await _client.DeleteAsync($"/api/Entity/{@switch}")).StatusCode);
        Assert.Equal(412, (int)(await _client.PostAsync("/api/Entity", SakuraFactory.Json(new { unitId = _field.UnitId, name = "Pump", type = "Pump" }))).StatusCode);
    }

    [Fact]
    public async Task TheSignalJournalRecordsASignalFromOnToOff()
    {
        var @switch = _field.Ids[FieldConfig.SwitchName];
        await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/switchChange", SakuraFactory.Json(new { value = 1 })));
        // Closing the switch sets bit 0 of io, whose historyMode opens a journal row under tag
        // info.io[0]. The row carries that bit's description as its message and has no timeOff
        // yet.
        var row = await SignalAsync(u => u["timeOff"].Type == JTokenType.Null);
        Assert.Equal("Switch closed", (string)row["message"]);
        Assert.Equal(FieldConfig.SwitchName, (string)row["entityName"]);

        await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/switchChange", SakuraFactory.Json(new { value = 0 })));
        // Opening the switch again closes that same row, matched by id, rather than adding a new
        // one.
        await SignalAsync(u => (long)u["id"] == (long)row["id"] && u["timeOff"].Type != JTokenType.Null);

        // On and off again within one batch of the journal: one row, closed.
        await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/switchChange", SakuraFactory.Json(new { value = 1 })));
        await Task.Delay(1200);
        await FieldFixture.OkAsync(_client.PostAsync($"/api/entity-control/{@switch}/run/switchChange", SakuraFactory.Json(new { value = 0 })));
        await SignalAsync(u => (long)u["id"] > (long)row["id"] && u["timeOff"].Type != JTokenType.Null);
        // After 3.5 s more, exactly one row newer than the first may exist for the tag.
        await Task.Delay(3500);
        var page = JObject.Parse(await _client.GetStringAsync("/api/entity-signal?page=0&size=20&orderBy=Id&direction=desc"));
        Assert.Single(page["content"], u => (string)u["tag"] == "info.io[0]" && (long)u["id"] > (long)row["id"]);
    }

    /// <summary>
    /// Polls the 20 newest journal rows, highest id first, until one for info.io[0] matches. The
    /// closure keeps the match so it can be returned after the wait ends.
    /// </summary>
    private async Task<JToken> SignalAsync(Func<JToken, bool> match)
    {
        JToken row = null;
        await FieldFixture.WaitAsync(async () =>
        {
            var page = JObject.Parse(await _client.GetStringAsync("/api/entity-signal?page=0&size=20&orderBy=Id&direction=desc"));
            row = page["content"].FirstOrDefault(u => (string)u["tag"] == "info.io[0]" && match(u));
            return row != null;
        });
        return row;
    }
}
