/*
 * Feeds tag readings for a seeded ASN through ProcessTagCommand and checks the alarms raised
 * against the limit and state alarms in the ASN's configuration meta, then reads them back through
 * the alarm API. Execute runs the command and then calls Seed.Elapse for AlarmManager, so each
 * call is one finished batch and the calls follow the order of the readings. The class belongs to
 * the Operations collection and so does not run in parallel with the other classes there.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Core.Entity.Command;
using Sakura.Modules.Alarm.Managers;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Glossary.Instruction.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// Alarms raised from an entity's tag values against the limits and states its configuration
/// names, and their list, acknowledgement, counts and settings.
/// </summary>
[Collection(OperationsCollection.Name)]
public class AlarmTests : IClassFixture<NormalModeFixture>
{
    private readonly SakuraFactory _factory;

    public AlarmTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    /// <summary>
    /// Pressure has two limits, above 80 at priority 10 and above 90 at priority 20. Bit 0 of flags
    /// raises a state alarm when it is true. All three name instruction I1.
    /// </summary>
    private static readonly string Meta = JsonConvert.SerializeObject(new ConfigurationMetaModel
    {
        Attributes = new()
        {
            ["info"] =
            [
                new() { Name = "pressure", Type = ConfigurationFieldTypeEnum.Float4, LimitAlarm =
                [
                    new() { Operator = ">", Value = 80, Priority = 10, Instruction = "I1", Description = "High" },
                    new() { Operator = ">", Value = 90, Priority = 20, Instruction = "I1", Description = "Very high" }
                ] },
                new() { Name = "flags", Type = ConfigurationFieldTypeEnum.BitField, Data =
                [
                    new() { Key = 0, StateAlarm = new() { Value = true, Priority = 10, Instruction = "I1", Description = "Door" } }
                ] }
            ]
        }
    });

    /// <summary>
    /// The values of one reading, grouped under the info attribute just as the meta groups its
    /// fields.
    /// </summary>
    private static Dictionary<string, Dictionary<string, object>> Tags(float pressure, ushort flags) =>
        new() { ["info"] = new() { ["pressure"] = pressure, ["flags"] = flags } };

    private void Execute(ProcessTagCommand command, Dictionary<string, Dictionary<string, object>> tags)
    {
        command.Execute(tags);
        Seed.Elapse<AlarmManager>(_factory);
    }

    /// <summary>
    /// Picks the one alarm with the given description from a page. Single throws if there is none
    /// or more than one, so each test needs its descriptions to be unique within the page.
    /// </summary>
    private static JToken Alarm(JToken page, string description) =>
        page["content"]!.Single(u => (string)u["description"] == description);

    [Fact]
    public async Task TagValuesOpenReturnAndClearAlarmsThatAreListedAckedAndCounted()
    {
        var client = await _factory.CreateUserClientAsync("alarm-op", "secret1", UserRole.Operator);
        // Seeds the instruction I1 that the alarms refer to.
        await Seed.AddAsync(_factory, new InstructionModel { Code = "I1", Name = "Call", IsActual = true, Created = DateTimeOffset.Now });
        // Seeded without the glossary event: the next batch loads it.
        _factory.Services.GetRequiredService<AlarmManager>().SyncGlossary();
        var asn = await Seed.AsnAsync(_factory, "alarm-asn", meta: Meta);
        // The command gets the ASN together with the attributes parsed from the same meta it was
        // seeded with.
        var command = new ProcessTagCommand(asn, JsonConvert.DeserializeObject<ConfigurationMetaModel>(Meta)!.Attributes, _factory.Services);
        const string list = "/api/alarm?page=0&size=10&orderBy=TimeOn";

        // Each batch is run at once instead of three seconds after its first value.
        Execute(command, Tags(50, 0));
        // 50 with flags 0 raised nothing. 95 with bit 0 set now opens all three alarms: both
        // pressure limits and the door.
        Execute(command, Tags(95, 1));
        var on = await Seed.GetAsync(client, list + "&special[]=active");
        Assert.Equal(3, (int)on["totalRows"]!);
        // valueLimit is the operator and the limit value joined by a space.
        Assert.Equal("> 90", (string)Alarm(on, "Very high")["valueLimit"]);
        Assert.Equal(20, (int)Alarm(on, "Very high")["priority"]!);
        Assert.Equal("I1", (string)Alarm(on, "Door")["instructionCode"]);
        Assert.Equal("alarm-asn", (string)Alarm(on, "Door")["entityName"]);

        // At 85 pressure drops below 90, so Very high closes while High and Door stay open.
        Execute(command, Tags(85, 1));
        var veryHighOff = Alarm(await Seed.GetAsync(client, list), "Very high")["timeOff"];
        Assert.NotEqual(JTokenType.Null, veryHighOff!.Type);
        // 86 is still above 80 but not above 90: only the door clears, the 90 alarm stays as it was.
        Execute(command, Tags(86, 0));
        var off = await Seed.GetAsync(client, list);
        Assert.NotEqual(JTokenType.Null, Alarm(off, "Door")["timeOff"]!.Type);
        // The closing time of Very high stays the same through later readings.
        Assert.Equal(veryHighOff, Alarm(off, "Very high")["timeOff"]);
        Assert.Equal(JTokenType.Null, Alarm(off, "High")["timeOff"]!.Type);

        // Before any acknowledgement, all and notAck both count the three alarms.
        var stat = await Seed.GetAsync(client, "/api/alarm/stat");
        Assert.Equal(3, (int)stat["all"]!);
        Assert.Equal(3, (int)stat["notAck"]!);
        var door = (long)Alarm(off, "Door")["id"]!;
        // Acknowledging the cleared door with a comment answers 200. A second acknowledgement
        // answers 406, and an unknown id answers 404.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"/api/alarm/{door}/ack?comment=seen", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotAcceptable, (await client.PutAsync($"/api/alarm/{door}/ack", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("/api/alarm/999/ack", null)).StatusCode);
        stat = await Seed.GetAsync(client, "/api/alarm/stat");
        // Once cleared and acknowledged, the door is no longer counted, so both counts fall from 3
        // to 2.
        Assert.Equal(2, (int)stat["all"]!);
        Assert.Equal(2, (int)stat["notAck"]!);
        var active = await Seed.GetAsync(client, list + "&special[]=active");
        Assert.DoesNotContain(active["content"]!, u => (long)u["id"]! == door);
        var acked = Alarm(await Seed.GetAsync(client, list), "Door");
        Assert.Equal("seen", (string)acked["ackComment"]);
        // The acknowledgement keeps both the comment and the name of the user who made it.
        Assert.Equal("alarm-op", (string)acked["ackUserName"]);
    }

    [Fact]
    public async Task AlarmSettingsListTheLimitAndStateAlarmsOfTheConfiguredEntities()
    {
        var client = await _factory.CreateUserClientAsync("setting-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "setting-asn", meta: Meta);

        // The settings cover every configured entity in the shared database, so only this test's
        // ASN is kept.
        var settings = (JArray)await Seed.GetAsync(client, "/api/alarm-setting");

        var mine = settings.Where(u => (int)u["entityId"]! == asn.Id).ToList();
        // Two limit entries from pressure and one state entry from flags.
        Assert.Equal(3, mine.Count);
        var high = mine.Single(u => (string)u["description"] == "Very high");
        // tag is the attribute and the field joined by a dot; a state alarm adds its bit index in
        // brackets.
        Assert.Equal("info.pressure", (string)high["tag"]);
        Assert.Equal(90f, (float)high["value"]!);
        Assert.Equal(20, (int)high["alarmPriority"]!["priority"]!);
        var door = mine.Single(u => (string)u["description"] == "Door");
        Assert.Equal("info.flags[0]", (string)door["tag"]);
        Assert.True((bool)door["state"]!);
    }

    [Fact]
    public async Task NotEqualLimitsOpenOnAReadingWithoutValueOrAnotherNumberAndClearBackAtTheLimit()
    {
        var client = await _factory.CreateUserClientAsync("ne-op", "secret1", UserRole.Operator);
        // Not-equal limits on a float field at 80 and on a ushort field at 0.
        var meta = JsonConvert.SerializeObject(new ConfigurationMetaModel { Attributes = new()
        {
            ["info"] =
            [
                new() { Name = "level", Type = ConfigurationFieldTypeEnum.Float4, LimitAlarm = [new() { Operator = "!=", Value = 80, Priority = 10, Description = "Level" }] },
                new() { Name = "mode", Type = ConfigurationFieldTypeEnum.UInt2, LimitAlarm = [new() { Operator = "!=", Value = 0, Priority = 10, Description = "Mode" }] }
            ]
        } });
        var asn = await Seed.AsnAsync(_factory, "ne-asn", meta: meta);
        var command = new ProcessTagCommand(asn, JsonConvert.DeserializeObject<ConfigurationMetaModel>(meta)!.Attributes, _factory.Services);
        Dictionary<string, Dictionary<string, object>> Tags(object level, ushort mode) => new() { ["info"] = new() { ["level"] = level, ["mode"] = mode } };
        const string list = "/api/alarm?page=0&size=10&orderBy=TimeOn";

        // A reading without a value differs from 80; the one after it is taken as a first reading, and 80 clears.
        // The register's ushort 0 is the limit 0.
        Execute(command, Tags(80f, 0));
        // Mode 2 differs from 0, so Mode opens as well. The Level alarm stores a null value.
        Execute(command, Tags(null, 2));
        var on = await Seed.GetAsync(client, list);
        Assert.Equal(JTokenType.Null, Alarm(on, "Level")["value"]!.Type);
        Assert.Equal("2", (string)Alarm(on, "Mode")["value"]);
        Assert.All(new[] { Alarm(on, "Level"), Alarm(on, "Mode") }, u => Assert.Equal(JTokenType.Null, u["timeOff"]!.Type));
        // 70 still differs from 80 and 2 still differs from 0, so both alarms stay open.
        Execute(command, Tags(70f, 2));
        // Back at 80 and 0, both alarms clear.
        Execute(command, Tags(80f, 0));
        var off = await Seed.GetAsync(client, list);
        foreach (var alarm in new[] { Alarm(off, "Level"), Alarm(off, "Mode") })
        {
            Assert.NotEqual(JTokenType.Null, alarm["timeOff"]!.Type);
            // A cleared alarm can be acknowledged without any comment.
            Assert.Equal(HttpStatusCode.OK, (await client.PutAsync($"/api/alarm/{(long)alarm["id"]!}/ack", null)).StatusCode);
        }
    }
}
