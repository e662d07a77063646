/*
 * Checks what happens when filling reports reach the program: device reports go through
 * HubManager, or operations are saved directly through IOperationService. Results are read back
 * from the websocket topics, the operation and additive-operation archives, and the database
 * context. SubscribeAsync and ReceiveAsync drive a raw websocket client on the test server, and
 * the order matters: subscribe first, then emit, then read one message. Filling builds a complete
 * BaseFillingModel, so each test varies only the external number, the volume and the additive
 * number. The archive tests cover paging, totals over every filtered row, and the filter operators
 * given by their codes.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core;
using Sakura.Core.Common.Manager;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// Ends of filling coming from the devices (through the program's HubManager) and the archives
/// they fill.
/// </summary>
[Collection(OperationsCollection.Name)]
public class OperationTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// Shared by every test of the class; the host, its services and its websocket server all come
    /// from it.
    /// </summary>
    private readonly SakuraFactory _factory;

    public OperationTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    /// <summary>
    /// Starts five minutes before the end and sets Mass to half the volume, so fillings of 10, 20
    /// and 30 give a mass total of 5 + 10 + 15 = 30.
    /// </summary>
    private static BaseFillingModel Filling(uint number, float volume, uint additive = 0) => new()
    {
        Type = TypeOfOperation.Lower, Algorithm = "A", Source = ControlSource.SAKURA, NumberOperation = number,
        AdditiveOperation = additive, StartTime = DateTime.Now.AddMinutes(-5), EndTime = DateTime.Now, Dose = 100,
        Volume = volume, Mass = volume / 2, MeanDensity = 800, MeanTemperature = 15
    };

    /// <summary>
    /// Connects to the server's "ws" path and sends {"subscribe": topic}; the 300 ms pause lets the
    /// subscription take effect before the test emits.
    /// </summary>
    private async Task<WebSocket> SubscribeAsync(string topic)
    {
        var socket = await _factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(_factory.Server.BaseAddress, "ws"), CancellationToken.None);
        await socket.SendAsync(Encoding.UTF8.GetBytes(new JObject { ["subscribe"] = topic }.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        return socket;
    }

    /// <summary>
    /// Waits at most ten seconds for one frame, cancelling the receive after that, and parses the
    /// received bytes as one JSON object.
    /// </summary>
    private static async Task<JObject> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[65536];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    [Fact]
    public async Task EndOfFillingSavesTheOperationClosesItsTaskOnTheLimitAndGoesOutAsAef()
    {
        // The operator's shift must be open for the task and the filling below, and the finally
        // closes it whatever the assertions do.
        var op = await _factory.CreateUserClientAsync("end-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "end-asn");
        var fuel = await Seed.AddAsync(_factory, new FuelTypeModel { Name = "DT", IsActual = true, Created = DateTimeOffset.Now });
        var partner = await Seed.AddAsync(_factory, new PartnerModel { Name = "P" });
        var contract = await Seed.AddAsync(_factory, new ContractModel { PartnerId = partner.Id, Number = "C-1" });
        // 100 reserved when the task was given.
        var limit = await Seed.AddAsync(_factory, new LimitModel { ContractId = contract.Id, FuelTypeId = fuel.Id, TotalVolume = 1000, CurrentVolume = 100, Active = true });
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
        try
        {
            TaskOutModel task;
            using (var scope = _factory.Services.CreateScope())
            {
                // The task is made directly through the service in its own scope, for a dose of
                // 100 against the limit.
                task = await scope.ServiceProvider.GetRequiredService<ITaskOutService>().CreateTask(asn, new AsnFillingTask
                {
                    Dose = 100, TypeOfOperation = TypeOfOperation.Lower, Algorithm = "A", LimitId = limit.Id
                });
            }
            // Subscribing before the emit ensures the aef message is not sent before the socket
            // listens.
            using var socket = await SubscribeAsync("aef");

            // End of filling with external number 5 and volume 90.
            _factory.Services.GetRequiredService<HubManager>().Emit(new AsnEndFillingDto(asn, Filling(5, 90)));

            // The message names the topic, the ASN as instance, and the saved operation as data,
            // whose id is used below.
            var message = await ReceiveAsync(socket);
            Assert.Equal("aef", (string)message["topic"]);
            Assert.Equal(asn.Id, (int)message["instance"]!);
            Assert.Equal(90f, (float)message["data"]!["volume"]!);
            var operationId = (long)message["data"]!["id"]!;

            using var scope2 = _factory.Services.CreateScope();
            var context = scope2.ServiceProvider.GetRequiredService<ApplicationContext>();
            // The task link is written apart from the message, so this polls the operation until
            // its taskOutId equals the task's id.
            await Seed.WaitAsync(op, "/api/operation?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("Id", operationId),
                u => u["content"]!.Any() && (long?)u["content"]![0]!["taskOutId"] == task.Id);
            // Read after the wait, the task names the new operation and has a close time.
            var closed = context.Set<TaskOutModel>().Single(u => u.Id == task.Id);
            Assert.Equal(operationId, closed.OperationId);
            Assert.NotNull(closed.ClosedAt);
            // The limit keeps what was poured, not what was reserved.
            Assert.Equal(90, context.Set<LimitModel>().Single(u => u.Id == limit.Id).CurrentVolume);
            // The ASN remembers the last external number it reported, here 5.
            Assert.Equal(5u, context.Set<AsnModel>().Single(u => u.Id == asn.Id).LastExternalNumberOperation);
        }
        finally
        {
            await op.PostAsync("/api/operator-shift/close", null);
        }
    }

    [Fact]
    public async Task ArchiveSyncSavesTheOperationAndGoesOutAsAsf()
    {
        var op = await _factory.CreateUserClientAsync("sync-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "sync-asn");
        // Subscribing before the emit ensures the asf message is not sent before the socket
        // listens.
        using var socket = await SubscribeAsync("asf");

        // An archive sync of operation 7 whose report names 9 as the device's last operation
        // number.
        _factory.Services.GetRequiredService<HubManager>().Emit(new AsnSyncFillingDto(asn, Filling(7, 50), 9));

        var message = await ReceiveAsync(socket);
        Assert.Equal("asf", (string)message["topic"]);
        // The asf message carries the last operation number from the report, not the synced
        // operation's number.
        Assert.Equal(9, (int)message["data"]!["lastOperationNumber"]!);
        var page = await Seed.GetAsync(op, "/api/operation?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("AsnId", asn.Id));
        // The stored operation keeps the device's number 7, and its ASN name is filled in from the
        // ASN.
        Assert.Equal(7, (long)page["content"]![0]!["externalNumber"]!);
        Assert.Equal("sync-asn", (string)page["content"]![0]!["asnName"]);
    }

    [Fact]
    public async Task AdditiveEndOfFillingLinksItsOperationWhicheverComesFirst()
    {
        var op = await _factory.CreateUserClientAsync("add-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "add-asn");
        // An additive device tied to this ASN; its reports are matched to operations by the
        // additive operation number.
        var additive = await Seed.AddAsync(_factory, new AdditiveAsnModel { Name = "add-1", UnitId = asn.UnitId, Type = EntityType.Additive, AsnId = asn.Id });
        var hub = _factory.Services.GetRequiredService<HubManager>();
        // Builds an additive report with the given number and volume 0.5, so two reports total 1.
        var additiveReport = (uint number) => new AdditiveOperationInfoModel
        {
            NumberOfOperation = number, TimeStart = DateTime.Now, TimeFinish = DateTime.Now, Volume = 0.5f, MeanDensity = 900, MeanTemperature = 21
        };

        // The operation first, then its additive report.
        using (var scope = _factory.Services.CreateScope())
        {
            // Operation 1 names additive operation 11 and is saved before report 11 arrives.
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, Filling(1, 10, additive: 11));
        }
        hub.Emit(new AdditiveEndFillingDto(additive, additiveReport(11)));
        // The additive report first, then its operation.
        hub.Emit(new AdditiveEndFillingDto(additive, additiveReport(12)));
        // Waits until both reports are stored; ascending by number puts report 11 in row 0 and
        // report 12 in row 1.
        var additives = await Seed.WaitAsync(op, "/api/additive-operation?page=0&size=10&orderBy=NumberOfOperation&direction=asc", u => (int)u["totalRows"]! == 2);
        using (var scope = _factory.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, Filling(2, 10, additive: 12));
        }

        Assert.Equal(21f, (float)additives["content"]![0]!["meanTemperature"]!);
        Assert.Equal("add-1", (string)additives["content"]![0]!["additiveAsnName"]);
        // The page's volume total covers both reports: 0.5 + 0.5 = 1.
        Assert.Equal(1f, (float)additives["volume"]!);
        // The handlers run apart from the emit: wait until both operations carry their link.
        var operations = await Seed.WaitAsync(op, "/api/operation?page=0&size=10&orderBy=ExternalNumber&direction=asc&filters=" + Seed.Filter("AsnId", asn.Id),
            u => u["content"]!.Count() == 2 && u["content"]!.All(o => o["additiveOperationId"]!.Type != Newtonsoft.Json.Linq.JTokenType.Null));
        // Ordered by external number, operation 1 links to report 11 and operation 2 to report 12,
        // whichever of the two was stored first.
        Assert.Equal((long)additives["content"]![0]!["id"]!, (long?)operations["content"]![0]!["additiveOperationId"]);
        Assert.Equal((long)additives["content"]![1]!["id"]!, (long?)operations["content"]![1]!["additiveOperationId"]);
        Assert.Equal("add-1", (string)operations["content"]![1]!["additiveAsnName"]);
    }

    [Fact]
    public async Task OperationArchivePagesFiltersAndTotalsEveryFilteredRow()
    {
        // Three fillings of 10, 20 and 30 on one ASN and one of 1000 on another, which the AsnId
        // filter must leave out.
        var op = await _factory.CreateUserClientAsync("arch-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "arch-asn");
        var other = await Seed.AsnAsync(_factory, "arch-other");
        using (var scope = _factory.Services.CreateScope())
        {
            var operations = scope.ServiceProvider.GetRequiredService<IOperationService>();
            foreach (var volume in new[] { 10f, 20f, 30f })
            {
                await operations.SaveOperation(asn.Id, Filling(0, volume));
            }
            await operations.SaveOperation(other.Id, Filling(0, 1000));
        }

        // Page index 1 of size 2 by ascending volume: page 0 holds 10 and 20, page 1 only 30, with
        // 3 rows and two pages.
        var page = await Seed.GetAsync(op, "/api/operation?page=1&size=2&orderBy=Volume&direction=asc&filters=" + Seed.Filter("AsnId", asn.Id));
        Assert.Equal(3, (int)page["totalRows"]!);
        Assert.Equal(2, (int)page["totalPages"]!);
        Assert.Equal(30f, (float)Assert.Single(page["content"]!)["volume"]!);
        // Totals count every filtered row, not only the page: volume 10 + 20 + 30 = 60 and mass
        // 30.
        Assert.Equal(60f, (float)page["volume"]!);
        Assert.Equal(30f, (float)page["mass"]!);

        // A filter whose result has no rows still reports a volume total of 0.
        var none = await Seed.GetAsync(op, "/api/operation?page=0&size=2&orderBy=Id&filters=" + Seed.Filter("Volume", 5000, 15));
        Assert.Equal(0f, (float)none["volume"]!);
        // Paging asks for an order.
        Assert.Equal(HttpStatusCode.BadRequest, (await op.GetAsync("/api/operation?page=0&size=2")).StatusCode);
    }

    [Fact]
    public async Task ArchiveFiltersExcludeListsAndTakeDatesAndPeriodsOnEveryDateColumn()
    {
        var op = await _factory.CreateUserClientAsync("filter-op", "secret1", UserRole.Operator);
        // Each ASN gets one old filling of volume 10 on a fixed past day and one current filling
        // of volume 20.
        var asns = new[] { await Seed.AsnAsync(_factory, "filter-a"), await Seed.AsnAsync(_factory, "filter-b"), await Seed.AsnAsync(_factory, "filter-c") };
        using (var scope = _factory.Services.CreateScope())
        {
            var operations = scope.ServiceProvider.GetRequiredService<IOperationService>();
            foreach (var asn in asns)
            {
                var old = Filling(0, 10);
                (old.StartTime, old.EndTime) = (new DateTime(2020, 5, 1, 10, 0, 0), new DateTime(2020, 5, 1, 10, 10, 0));
                await operations.SaveOperation(asn.Id, old);
                await operations.SaveOperation(asn.Id, Filling(0, 20));
            }
        }
        // The list's rows under a filter; the operations' list also keeps to these ASNs (In, 24).
        async Task<JToken> List(string list, string field, int filterOperator, object value)
        {
            // Each filter is field, operator code and value, with a null value sent as JSON null.
            var filters = new JArray(new JObject { ["field"] = field, ["operator"] = filterOperator, ["value"] = value == null ? null : JToken.FromObject(value) });
            if (list == "operation")
                filters.Add(new JObject { ["field"] = "AsnId", ["operator"] = 24, ["value"] = new JArray(asns.Select(u => u.Id)) });
            // The filter array is escaped, since it travels as one query-string value.
            return (await Seed.GetAsync(op, $"/api/{list}?page=0&size=50&orderBy=Id&direction=asc&filters=" + Uri.EscapeDataString(filters.ToString())))["content"]!;
        }
        // Volumes of the operation rows in Id order, which for each ASN puts the old filling
        // before the current one.
        async Task<float[]> Volumes(string field, int filterOperator, object value) =>
            (await List("operation", field, filterOperator, value)).Select(u => (float)u["volume"]!).ToArray();

        // NotIn (25) excludes its values; Equal (13) on a date column takes the day; LastDay (26) and
        // LastWeek (27) on a DateTime and a nullable DateTime column take the recent rows.
        Assert.Equal(new[] { 10f, 20f }, await Volumes("AsnId", 25, new[] { asns[1].Id, asns[2].Id }));
        // Equal with a day string on StartTime matches only the old fillings, one per ASN.
        Assert.Equal(new[] { 10f, 10f, 10f }, await Volumes("StartTime", 13, "01.05.2020"));
        // LastDay and LastWeek leave only the current fillings, since the old ones are years back.
        Assert.Equal(new[] { 20f, 20f, 20f }, await Volumes("StartTime", 26, null));
        Assert.Equal(new[] { 20f, 20f, 20f }, await Volumes("EndTime", 27, null));
        // Periods on a DateTimeOffset column and on a nullable one (CurrentDay, 29).
        await List("event", "Time", 26, null);
        await List("shift", "EndTime", 29, null);
    }
}
