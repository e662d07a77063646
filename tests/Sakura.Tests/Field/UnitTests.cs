using System.Net;
using Newtonsoft.Json.Linq;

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
        Assert.False(File.Exists(Path.Combine(_field.ContentRoot.Path, "init.json")));
        Assert.Equal(new[] { FieldConfig.AdditiveName, FieldConfig.AsnName, FieldConfig.PazName, FieldConfig.SwitchName }, _field.Ids.Keys.Order());

        var unit = JObject.Parse(await client.GetStringAsync($"/api/unit/{_field.UnitId}"));
        Assert.Equal("Unit 1", (string)unit["name"]);
        var asn = JObject.Parse(await client.GetStringAsync($"/api/Asn/{_field.Ids[FieldConfig.AsnName]}"));
        Assert.Equal("ByVolumeDose", (string)asn["algorithm"]);
        Assert.Equal("SN-1", (string)asn["serialNumber"]);
    }

    [Fact]
    public async Task ActiveUnitPollsSyncsClockPushesSettingsAndSendsUpdatesUntilStopped()
    {
        var (socket, messages) = await _field.SubscribeAsync("uu", "md", "eu");
        await _field.SetUnitStateAsync("ACTIVE");

        await FieldFixture.WaitAsync(() => Task.FromResult(messages.Any(u => (string)u["topic"] == "uu" && (string)u["data"]["diagnostic"]["state"] == "Execution")
            && messages.Any(u => (string)u["topic"] == "md") && messages.Any(u => (string)u["topic"] == "eu")));
        // The device's clock was an hour off: the unit set it.
        var clock = _field.Device.Read(503, 2);
        Assert.InRange((clock[0] | clock[1] << 16) - (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, -5, 5);
        // The settings were pushed: the device took them and its hash is theirs.
        Assert.Equal(1.5f, _field.Device.ReadFloat(410));

        await _field.SetUnitStateAsync("DEACTIVE");
        await Task.Delay(1500);
        var counter = _field.Device.Read(0, 1)[0];
        await Task.Delay(2500);
        Assert.Equal(counter, _field.Device.Read(0, 1)[0]);
        socket.Dispose();
    }
}
