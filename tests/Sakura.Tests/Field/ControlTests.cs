/*
 * Tests the control of a unit that is running from the start. RunningUnitFixture sets the unit
 * ACTIVE and waits until both the ASN and the PAZ report control source 1, the value read back
 * whenever the program holds control. Each test drives the devices two ways: through the HTTP
 * control APIs, and by writing registers of the device process (Device) directly. It then polls
 * device status through StatusAsync, or the Factory's Recorder for the DTOs passed to the
 * operation handlers. All tests share one fixture and run one at a time, so each leaves its
 * devices in state 1, under the program's control, for the next.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Operation.Dto;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Field;

/// <summary>
/// The unit running against the device stand-in from the start. Its tests run alone, after the
/// others: the open shifts are kept in a static cache that every program started in this process
/// reloads from its own database.
/// </summary>
[CollectionDefinition(nameof(RunningUnitFixture), DisableParallelization = true)]
public class RunningUnitCollection : ICollectionFixture<RunningUnitFixture>
{
}

/// <summary>
/// Reuses FieldFixture's host and device process and adds the start of the unit.
/// </summary>
public class RunningUnitFixture : FieldFixture
{
    /// <summary>
    /// Extra options for the device process, read by the base fixture.
    /// </summary>
    protected override string[] DeviceOptions => new[] { "--fill-seconds", "60" };

    /// <summary>
    /// The base fixture is initialized first; only then is the unit set ACTIVE.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await SetUnitStateAsync("ACTIVE");
        // Both devices must report source 1 in the same poll. The null-conditional reads keep
        // waiting while a status has no info yet.
        await WaitAsync(async () => (int?)(await StatusAsync(FieldConfig.AsnName))["info"]?["source"] == 1
            && (int?)(await StatusAsync(FieldConfig.PazName))["sourceControlInfo"]?["source"] == 1);
    }
}

/// <summary>
/// What a user does to a running unit's devices: loading arm (ASN), additive dispenser and safety
/// interlock (PAZ) control, the handover of control, and the end of fillings reaching the
/// operation handlers.
/// </summary>
[Collection(nameof(RunningUnitFixture))]
public class ControlTests
{
    private readonly RunningUnitFixture _field;
    private readonly HttpClient _client;

    public ControlTests(RunningUnitFixture field)
    {
        _field = field;
        _client = field.Client;
    }

    [Fact]
    public async Task AsnControlWritesCommandsAndFollowsTheDeviceState()
    {
        // Ids maps each configured entity name to its id.
        var asn = _field.Ids[FieldConfig.AsnName];
        var start = await _client.PostAsync($"/api/AsnControl/{asn}/start", SakuraFactory.Json(new { algorithm = "ByVolumeDose", dose = 100, typeOfOperation = 8 }));
        // A start through the API is refused with 412 and LicenseNotFoundException, so the
        // fillings below are started at the device with StartAtDevice.
        Assert.Equal(412, (int)start.StatusCode);
        Assert.Contains("LicenseNotFoundException", await start.Content.ReadAsStringAsync());

        // A filling started at the device: Sakura pauses, continues and stops it, then confirms its end.
        StartAtDevice(500);
        // Waits for state 4, the state that continue returns to below.
        await WaitAsnAsync(asn, 4);
        await Post($"/api/AsnControl/{asn}/pause");
        // Read without waiting: the state has already changed when the control call returns.
        Assert.Equal(10, await AsnStateAsync(asn));
        await Post($"/api/AsnControl/{asn}/continue");
        Assert.Equal(4, await AsnStateAsync(asn));
        await Post($"/api/AsnControl/{asn}/stop");
        await WaitAsnAsync(asn, 1);
        // The end-of-filling DTO must name this ASN and carry the dose of 500 the filling was
        // started with.
        Assert.Contains(_field.Factory.Recorder.Received, u => u is AsnEndFillingDto end && end.Asn.Id == asn && end.Payload.Dose == 500);

        StartAtDevice(500);
        await WaitAsnAsync(asn, 4);
        await Post($"/api/AsnControl/{asn}/pause");
        await Post($"/api/AsnControl/{asn}/clear-error");
        // Clear-error on a paused filling brings the ASN straight back to state 1.
        Assert.Equal(1, await AsnStateAsync(asn));

        // Service-mode is a PUT toggle: the first call leads to state 50, the second back to 1.
        await FieldFixture.OkAsync(_client.PutAsync($"/api/AsnControl/{asn}/service-mode", null));
        await WaitAsnAsync(asn, 50);
        await FieldFixture.OkAsync(_client.PutAsync($"/api/AsnControl/{asn}/service-mode", null));
        await WaitAsnAsync(asn, 1);

        // Handover: released to the panel, Sakura's commands are refused until it takes control back.
        await Post($"/api/AsnControl/{asn}/release-control");
        // After release the device reports source 2 instead of 1.
        Assert.Equal(2, (int)(await _field.StatusAsync(FieldConfig.AsnName))["info"]["source"]);
        var refused = await _client.PostAsync($"/api/AsnControl/{asn}/stop", null);
        Assert.Equal(412, (int)refused.StatusCode);
        // While released, stop is refused with 412 and AsnIsUnderExternalControlException in the
        // body.
        Assert.Contains("AsnIsUnderExternalControlException", await refused.Content.ReadAsStringAsync());
        await Post($"/api/AsnControl/{asn}/interception-control");
        Assert.Equal(1, (int)(await _field.StatusAsync(FieldConfig.AsnName))["info"]["source"]);

        // The panel asks for control: declined once, handed over the second time.
        await PanelRequestAsync(252, FieldConfig.AsnName);
        // Register 252 is the ASN's request register; declining keeps source 1.
        await Post($"/api/AsnControl/{asn}/decline-external-request-interception-control");
        Assert.Equal(1, (int)(await _field.StatusAsync(FieldConfig.AsnName))["info"]["source"]);
        await PanelRequestAsync(252, FieldConfig.AsnName);
        // The second request is granted by releasing control, which gives source 2.
        await Post($"/api/AsnControl/{asn}/release-control");
        Assert.Equal(2, (int)(await _field.StatusAsync(FieldConfig.AsnName))["info"]["source"]);
        // Taking control back leaves the ASN as the fixture set it up for the following tests.
        await Post($"/api/AsnControl/{asn}/interception-control");

        // The journal describes what was done to whom.
        await FieldFixture.WaitAsync(async () =>
        {
            var events = JObject.Parse(await _client.GetStringAsync("/api/event?page=0&size=1000&orderBy=Id&direction=desc"))["content"];
            bool Described(EventAction action, string text) =>
                events.Any(u => (int)u["action"] == (int)action && ((string)u["formatPayload"])?.Contains(text) == true);
            return Described(EventAction.SetAsnServiceMode, $"<b>{FieldConfig.AsnName}</b>")
                && Described(EventAction.AsnChangeState, $"<b>{FieldConfig.AsnName}</b>. Состояние: <b>Interrupt</b>")
                && Described(EventAction.UnitChangeState, "<b>Unit 1</b>. Изменено состояние с <b>Инициализация</b> на <b>Запущен</b>");
        });
    }

    [Fact]
    public async Task EndOfFillingUnderExternalControlAndArchiveSyncReachTheOperationHandlers()
    {
        var asn = _field.Ids[FieldConfig.AsnName];
        // Control is released first, so the filling below starts and ends while the panel holds
        // control.
        await Post($"/api/AsnControl/{asn}/release-control");
        StartAtDevice(300);
        await WaitAsnAsync(asn, 4);
        // 0x01 is written to register 2, the register StartAtDevice and ConfirmAtDevice also
        // write. The end-of-filling DTO with dose 300 must still reach the handlers although the
        // program does not hold control.
        _field.Device.Write(2, 0x01);
        await FieldFixture.WaitAsync(() => Task.FromResult(_field.Factory.Recorder.Received.Any(u => u is AsnEndFillingDto end && end.Payload.Dose == 300)));
        // The end is confirmed only after the recorder has seen it; the ASN then returns to state
        // 1.
        ConfirmAtDevice();
        await WaitAsnAsync(asn, 1);
        await Post($"/api/AsnControl/{asn}/interception-control");

        // A filling made at the device while the unit is stopped is pulled from its archive at the next start.
        await _field.SetUnitStateAsync("DEACTIVE");
        StartAtDevice(200);
        // A fixed 300 ms instead of a status wait lets the device start the filling before it is
        // ended.
        await Task.Delay(300);
        _field.Device.Write(2, 0x01);
        ConfirmAtDevice();
        // The first of the two registers read from 128 is compared with NumberOperation of the
        // synced filling.
        var number = _field.Device.Read(128, 2)[0];
        await _field.SetUnitStateAsync("ACTIVE");
        // After the unit is started again, a sync DTO with that number and a dose of 200 must
        // reach the handlers.
        await FieldFixture.WaitAsync(() => Task.FromResult(_field.Factory.Recorder.Received.Any(u =>
            u is AsnSyncFillingDto sync && sync.Payload.NumberOperation == number && sync.Payload.Dose == 200)));
        await WaitAsnAsync(asn, 1);
    }

    [Fact]
    public async Task AdditiveControlRunsADoseAndHandsOverControl()
    {
        var additive = _field.Ids[FieldConfig.AdditiveName];
        // The dose runs during a filling started at the device.
        var asn = _field.Ids[FieldConfig.AsnName];
        // The additive dose can only run while a filling is under way, so one of 400 is started
        // first.
        StartAtDevice(400);
        await WaitAsnAsync(asn, 4);
        // Mode 2 shows up later in the additive operation list as "ByDose".
        await Post($"/api/additive-control/{additive}/start", new { mode = 2, dose = 50, speed = 1 });
        // Each step is read without waiting: 2 after start, 3 after launch, 10 after pause, 3
        // again after continue.
        Assert.Equal(2, await StateAsync(FieldConfig.AdditiveName));
        await Post($"/api/additive-control/{additive}/launch");
        Assert.Equal(3, await StateAsync(FieldConfig.AdditiveName));
        await Post($"/api/additive-control/{additive}/pause");
        Assert.Equal(10, await StateAsync(FieldConfig.AdditiveName));
        await Post($"/api/additive-control/{additive}/continue");
        Assert.Equal(3, await StateAsync(FieldConfig.AdditiveName));
        await Post($"/api/additive-control/{additive}/stop");
        // Unlike the other steps, stop is waited for, until state 1.
        await FieldFixture.WaitAsync(async () => await StateAsync(FieldConfig.AdditiveName) == 1);
        Assert.Contains(_field.Factory.Recorder.Received, u => u is AdditiveEndFillingDto end && end.Operation.Dose == 50);
        // Stopping the ASN ends the filling, whose operation is then listed with the additive
        // operation linked to it.
        await Post($"/api/AsnControl/{asn}/stop");
        await WaitAsnAsync(asn, 1);

        // The filling's operation and the additive operation are linked, and the additive one has its times and mode.
        JToken operation = null;
        await FieldFixture.WaitAsync(async () =>
        {
            var page = JObject.Parse(await _client.GetStringAsync("/api/operation?page=0&size=50&orderBy=Id&direction=desc"));
            // The operation wanted is the one with dose 400 whose additiveOperationId is not null;
            // the poll retries until it appears.
            operation = page["content"].FirstOrDefault(u => (float)u["dose"] == 400 && u["additiveOperationId"].Type != JTokenType.Null);
            return operation != null;
        });
        Assert.Equal(FieldConfig.AdditiveName, (string)operation["additiveAsnName"]);
        var additiveOperations = JObject.Parse(await _client.GetStringAsync("/api/additive-operation?page=0&size=50&orderBy=Id&direction=desc"));
        // Single also proves that exactly one additive operation has that id.
        var additiveOperation = additiveOperations["content"].Single(u => (long)u["id"] == (long)operation["additiveOperationId"]);
        Assert.Equal(50f, (float)additiveOperation["dose"]);
        Assert.Equal("ByDose", (string)additiveOperation["mode"]);
        // The start time lies within the last five minutes and is not after the end time.
        Assert.InRange((DateTime)additiveOperation["startTime"], DateTime.Now.AddMinutes(-5), (DateTime)additiveOperation["endTime"]);

        await Post($"/api/additive-control/{additive}/release-control");
        // While the panel holds control, launch is refused with 412.
        Assert.Equal(412, (int)(await _client.PostAsync($"/api/additive-control/{additive}/launch", null)).StatusCode);
        await Post($"/api/additive-control/{additive}/interception-control");
        // Register 702 is the additive's request register.
        await PanelRequestAsync(702, FieldConfig.AdditiveName);
        await Post($"/api/additive-control/{additive}/decline-external-request-interception-control");
        Assert.Equal(1, (int)(await _field.StatusAsync(FieldConfig.AdditiveName))["info"]["source"]);
    }

    [Fact]
    public async Task PazControlSwitchesModesClearsATripAndHandsOverControl()
    {
        var paz = _field.Ids[FieldConfig.PazName];
        // to-manual leads to state 50 and from-manual back to 0.
        await Post($"/api/paz-control/{paz}/to-manual");
        Assert.Equal(50, await StateAsync(FieldConfig.PazName));
        await Post($"/api/paz-control/{paz}/from-manual");
        Assert.Equal(0, await StateAsync(FieldConfig.PazName));

        // Writing 1 to register 810 makes the PAZ report state 1, which clear-error returns to 0.
        _field.Device.Write(810, 1);
        await FieldFixture.WaitAsync(async () => await StateAsync(FieldConfig.PazName) == 1);
        await Post($"/api/paz-control/{paz}/clear-error");
        Assert.Equal(0, await StateAsync(FieldConfig.PazName));

        await Post($"/api/paz-control/{paz}/release-control");
        Assert.Equal(412, (int)(await _client.PostAsync($"/api/paz-control/{paz}/to-manual", null)).StatusCode);
        await Post($"/api/paz-control/{paz}/interception-control");
        // Register 839 is the PAZ's request register; the PAZ reports its source under
        // sourceControlInfo, not info.
        await PanelRequestAsync(839, FieldConfig.PazName);
        await Post($"/api/paz-control/{paz}/decline-external-request-interception-control");
        Assert.Equal(1, (int)(await _field.StatusAsync(FieldConfig.PazName))["sourceControlInfo"]["source"]);
    }

    /// <summary>Starts a filling at the device itself (licence-free), as its panel would.</summary>
    private void StartAtDevice(float dose) => _field.Device.Write(2, new ushort[] { 0x0A, 0 }.Concat(DeviceProcess.Float(dose)).ToArray());

    /// <summary>
    /// Writes 0x16 and then 0 to register 2, one after the other.
    /// </summary>
    private void ConfirmAtDevice()
    {
        _field.Device.Write(2, 0x16);
        _field.Device.Write(2, 0x00);
    }

    /// <summary>
    /// Writes 1 to the given request register, then waits until the program's status for that
    /// device shows interceptionState 2.
    /// </summary>
    private async Task PanelRequestAsync(ushort requestRegister, string name)
    {
        _field.Device.Write(requestRegister, 1);
        await FieldFixture.WaitAsync(async () => (int)(await _field.StatusAsync(name))["interceptionState"] == 2);
    }

    /// <summary>
    /// A null body posts no content; any other body is sent as JSON. Either way the call goes
    /// through FieldFixture.OkAsync.
    /// </summary>
    private async Task Post(string url, object body = null) =>
        await FieldFixture.OkAsync(_client.PostAsync(url, body == null ? null : SakuraFactory.Json(body)));

    /// <summary>
    /// Reads info.state from the status that StatusAsync returns for the named device.
    /// </summary>
    private async Task<int> StateAsync(string name) => (int)(await _field.StatusAsync(name))["info"]["state"];

    private Task<int> AsnStateAsync(int id) => StateAsync(FieldConfig.AsnName);

    /// <summary>
    /// Polls until the ASN reports the given state.
    /// </summary>
    private Task WaitAsnAsync(int id, int state) => FieldFixture.WaitAsync(async () => await AsnStateAsync(id) == state);
}
