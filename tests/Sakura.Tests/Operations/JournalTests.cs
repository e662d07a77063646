/*
 * Exercises the event journal, trend metadata and the trend writer, dashboards, and entity-signal
 * batching against the app hosted by the fixture's SakuraFactory. Each test logs in its own user
 * with a distinct name, seeds an ASN through Seed, and pushes device data straight into the
 * in-process HubManager or EntitySignalManager. Seed.Elapse then forces the matching background
 * writer, so the HTTP APIs can be queried at once instead of after the writer's timer. Results are
 * read as JSON through Seed.GetAsync, or through Seed.WaitAsync where a handler finishes apart
 * from the call that started it.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common.Manager;
using Sakura.Core.Dto;
using Sakura.Core.Unit;
using Sakura.Modules.EntitySignal.Dto;
using Sakura.Modules.EntitySignal.Managers;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Trend.Managers;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// The event log, trends and dashboards.
/// </summary>
[Collection(OperationsCollection.Name)]
public class JournalTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// Shared by every test of the class; all clients and service lookups go through it.
    /// </summary>
    private readonly SakuraFactory _factory;

    /// <summary>
    /// xUnit builds the fixture once for the class and hands it to each test instance.
    /// </summary>
    public JournalTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    [Fact]
    public async Task EventLogPagesFiltersAndFormatsTheEventsActionsWrite()
    {
        // An operator is needed because only operators open and close the operator shift whose
        // events are checked below.
        var op = await _factory.CreateUserClientAsync("ev-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "ev-asn");
        var hub = _factory.Services.GetRequiredService<HubManager>();
        // Opening and then closing the shift writes the OpenShift and CloseShift events that the
        // first page query expects.
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);
        // An end of filling with volume 12.5 and an archive sync of operation 7 both go through
        // the hub; each handler saves an operation and writes an event.
        hub.Emit(new AsnEndFillingDto(asn, new BaseFillingModel { NumberOperation = 6, Volume = 12.5f, StartTime = DateTime.Now, EndTime = DateTime.Now }));
        hub.Emit(new AsnSyncFillingDto(asn, new BaseFillingModel { NumberOperation = 7, Volume = 3, StartTime = DateTime.Now, EndTime = DateTime.Now }, 7));
        // Polls the operation list until it reports two rows, so both handlers have run before the
        // log writer is forced.
        await Seed.WaitAsync(op, "/api/operation?page=0&size=10&orderBy=Id", u => (int)u["totalRows"]! == 2);

        // The log is written ten seconds after its first event: write it now.
        Seed.Elapse<EventManager>(_factory);

        // Finds the row whose numeric action equals the enum value and returns its
        // server-formatted text; First throws if that action is absent, which fails the test.
        string Text(JToken page, EventAction action) => (string)page["content"]!.First(u => (int)u["action"]! == (int)action)["formatPayload"];
        // Filter operator 24 (In) on Action keeps the two shift actions; page size 2 in time order
        // holds both of them on one page.
        var page = await Seed.GetAsync(op, "/api/event?page=0&size=2&orderBy=Time&direction=asc&filters=" + Seed.Filter("Action", new[] { "OpenShift", "CloseShift" }, 24));
        Assert.Equal(2, (int)page["totalRows"]!);
        // The OpenShift text is the role of the user who opened the shift.
        Assert.Equal("Operator", Text(page, EventAction.OpenShift));
        // Every event carries the name of the user whose action wrote it.
        Assert.All(page["content"]!, u => Assert.Equal("ev-op", (string)u["userName"]));
        var fillings = await Seed.GetAsync(op, "/api/event?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("Action", new[] { "AsnEndFilling", "AsnSyncFilling" }, 24));
        // The end-of-filling text puts the ASN name and the poured volume 12.5 in bold tags, and
        // the sync text puts the operation number 7 there.
        Assert.Equal("ТЗК <b>ev-asn</b>. Налито: <b>12.5</b>", Text(fillings, EventAction.AsnEndFilling));
        Assert.Equal("ТЗК <b>ev-asn</b> синхронизована операция налива <b>7</b>", Text(fillings, EventAction.AsnSyncFilling));
        // A client with no login cookie gets 401 from the event API.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/api/event?page=0&size=2&orderBy=Id")).StatusCode);
    }

    [Fact]
    public async Task TrendMetaIsKeptAndTheWriterStoresItsReadingsForTheTrendApi()
    {
        var op = await _factory.CreateUserClientAsync("trend-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "trend-asn");

        // Without color and isActual the meta fails validation with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await op.PostAsync("/api/trend-meta", SakuraFactory.Json(new { entityId = asn.Id, tag = "info.pressure", name = "P" }))).StatusCode);
        // The meta for info.pressure; its id is the key under which the writer stores that tag's
        // value.
        var created = await op.PostAsync("/api/trend-meta", SakuraFactory.Json(new { entityId = asn.Id, tag = "info.pressure", name = "P", color = "#f00", isActual = true }));
        var meta = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["id"]!;
        // A second meta for info.flow, deleted before the reading, so the stored data must lack
        // its id even though the reading has a flow value.
        var gone = (int)JObject.Parse(await (await op.PostAsync("/api/trend-meta", SakuraFactory.Json(new { entityId = asn.Id, tag = "info.flow", name = "F", color = "#0f0", isActual = true }))).Content.ReadAsStringAsync())["id"]!;
        var put = await op.PutAsync($"/api/trend-meta/{meta}", SakuraFactory.Json(new { entityId = asn.Id, tag = "info.pressure", name = "Pressure", color = "#f00", isActual = true }));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        // An unknown id gives 404 before the body's missing entityId matters.
        Assert.Equal(HttpStatusCode.NotFound, (await op.PutAsync("/api/trend-meta/999", SakuraFactory.Json(new { tag = "a.b", name = "x", color = "#000" }))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await op.DeleteAsync($"/api/trend-meta/{gone}")).StatusCode);
        // After the delete, the list holds only the renamed meta.
        Assert.Equal("Pressure", (string)Assert.Single(await Seed.GetAsync(op, "/api/trend-meta"))["name"]);
        Assert.Equal("Pressure", (string)(await Seed.GetAsync(op, $"/api/trend-meta/{meta}"))["name"]);
        // A meta whose tag the readings lack leaves the others' values to be stored.
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/trend-meta", SakuraFactory.Json(new { entityId = asn.Id, tag = "info.level", name = "L", color = "#00f", isActual = true }))).StatusCode);

        // A reading of the entity, written at once instead of after 30 s.
        _factory.Services.GetRequiredService<HubManager>().Emit(new EntityUpdatedDto(asn, null, null, new() { ["info"] = new() { ["pressure"] = 42.5f, ["flow"] = 3f } }));
        // The writer runs apart from this test, so the loop forces it and polls for a row for at
        // most ten seconds.
        var until = DateTime.Now.AddSeconds(10);
        JToken trend;
        do
        {
            Seed.Elapse<TrendMetaManager>(_factory);
            // Filters Time against one minute ago, written in the API's "HH:mm dd.MM.yyyy" text
            // form.
            trend = await Seed.GetAsync(op, "/api/trend?filters=" + Seed.Filter("Time", DateTime.Now.AddMinutes(-1).ToString("HH:mm dd.MM.yyyy"), 16));
        } while (!trend.Any() && DateTime.Now < until);

        // data is a JSON string keyed by meta id: here the pressure meta's id maps to 42.5, and
        // the flow value 3 is dropped because its meta is gone.
        var data = JObject.Parse((string)Assert.Single(trend)["data"]);
        Assert.Equal(42.5f, (float)data[meta.ToString()]!);
        Assert.Null(data[gone.ToString()]);
    }

    [Fact]
    public async Task DashboardsAreMadeReadChangedAndDeletedAndListedForAdministrators()
    {
        var admin = await _factory.CreateUserClientAsync("dash-admin", "secret1", UserRole.Administrator);
        var op = await _factory.CreateUserClientAsync("dash-op", "secret1", UserRole.Operator);

        // A dashboard with no name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await op.PostAsync("/api/dashboard", SakuraFactory.Json(new { config = new { } }))).StatusCode);
        var created = await op.PostAsync("/api/dashboard", SakuraFactory.Json(new { name = "Main", isActual = true, index = 1, config = new { widgets = new[] { 1, 2 } } }));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["id"]!;

        // Listing every dashboard is for administrators only: the operator gets 403, while the
        // administrator sees the one just made.
        Assert.Equal(HttpStatusCode.Forbidden, (await op.GetAsync("/api/dashboard")).StatusCode);
        // config comes back as the JSON that was posted, so widgets [1, 2] at index 1 gives 2.
        Assert.Equal(2, (int)Assert.Single(await Seed.GetAsync(admin, "/api/dashboard"))["config"]!["widgets"]![1]!);
        // PUT replaces both the name and the config.
        var changed = await op.PutAsync($"/api/dashboard/{id}", SakuraFactory.Json(new { name = "Main 2", isActual = true, config = new { widgets = new[] { 3 } } }));
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        Assert.Equal("Main 2", (string)(await Seed.GetAsync(op, $"/api/dashboard/{id}"))["name"]);
        Assert.Equal(HttpStatusCode.NotFound, (await op.PutAsync("/api/dashboard/999", SakuraFactory.Json(new { name = "x" }))).StatusCode);

        // After the delete, the administrator's list is empty and reading the id gives 404.
        Assert.Equal(HttpStatusCode.OK, (await op.DeleteAsync($"/api/dashboard/{id}")).StatusCode);
        Assert.Empty(await Seed.GetAsync(admin, "/api/dashboard"));
        Assert.Equal(HttpStatusCode.NotFound, (await op.GetAsync($"/api/dashboard/{id}")).StatusCode);
    }

    [Fact]
    public async Task ASignalOnOffOnAndOnAgainInOneBatchGivesAClosedRowAndAnOpenOne()
    {
        var op = await _factory.CreateUserClientAsync("sig-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "sig-asn");
        var signals = _factory.Services.GetRequiredService<EntitySignalManager>();
        var now = DateTimeOffset.Now;

        // Tag info.io[1] goes on, off, on, on at seconds 0 to 3: the first on/off pair makes a
        // closed row, the on at second 2 opens a second row, and the repeated on at second 3 adds
        // no third row.
        foreach (var (state, second) in new[] { (true, 0), (false, 1), (true, 2), (true, 3) })
        {
            signals.Push(new EntitySignalShortDto { EntityId = asn.Id, Tag = "info.io[1]", Message = "Door", State = state, DateTime = now.AddSeconds(second) });
        }
        // Push only queues the states; forcing the manager writes the whole batch at once.
        Seed.Elapse<EntitySignalManager>(_factory);

        // The list holds every ASN's signals, so it is narrowed to this test's ASN by name.
        var rows = (await Seed.GetAsync(op, "/api/entity-signal?page=0&size=10&orderBy=Id&direction=asc"))["content"]!.Where(u => (string)u["entityName"] == "sig-asn").ToList();
        Assert.Equal(2, rows.Count);
        // Ordered by Id, the first row has its off time and the second, still on, has none.
        Assert.NotEqual(JTokenType.Null, rows[0]["timeOff"]!.Type);
        Assert.Equal(JTokenType.Null, rows[1]["timeOff"]!.Type);
    }
}
