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
    private readonly SakuraFactory _factory;

    public OperationTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    private static BaseFillingModel Filling(uint number, float volume, uint additive = 0) => new()
    {
        Type = TypeOfOperation.Lower, Algorithm = "A", Source = ControlSource.SAKURA, NumberOperation = number,
        AdditiveOperation = additive, StartTime = DateTime.Now.AddMinutes(-5), EndTime = DateTime.Now, Dose = 100,
        Volume = volume, Mass = volume / 2, MeanDensity = 800, MeanTemperature = 15
    };

    private async Task<WebSocket> SubscribeAsync(string topic)
    {
        var socket = await _factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(_factory.Server.BaseAddress, "ws"), CancellationToken.None);
        await socket.SendAsync(Encoding.UTF8.GetBytes(new JObject { ["subscribe"] = topic }.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
        await Task.Delay(300);
        return socket;
    }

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
                task = await scope.ServiceProvider.GetRequiredService<ITaskOutService>().CreateTask(asn, new AsnFillingTask
                {
                    Dose = 100, TypeOfOperation = TypeOfOperation.Lower, Algorithm = "A", LimitId = limit.Id
                });
            }
            using var socket = await SubscribeAsync("aef");

            _factory.Services.GetRequiredService<HubManager>().Emit(new AsnEndFillingDto(asn, Filling(5, 90)));

            var message = await ReceiveAsync(socket);
            Assert.Equal("aef", (string)message["topic"]);
            Assert.Equal(asn.Id, (int)message["instance"]!);
            Assert.Equal(90f, (float)message["data"]!["volume"]!);
            var operationId = (long)message["data"]!["id"]!;

            using var scope2 = _factory.Services.CreateScope();
            var context = scope2.ServiceProvider.GetRequiredService<ApplicationContext>();
            await Seed.WaitAsync(op, "/api/operation?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("Id", operationId),
                u => u["content"]!.Any() && (long?)u["content"]![0]!["taskOutId"] == task.Id);
            var closed = context.Set<TaskOutModel>().Single(u => u.Id == task.Id);
            Assert.Equal(operationId, closed.OperationId);
            Assert.NotNull(closed.ClosedAt);
            // The limit keeps what was poured, not what was reserved.
            Assert.Equal(90, context.Set<LimitModel>().Single(u => u.Id == limit.Id).CurrentVolume);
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
        using var socket = await SubscribeAsync("asf");

        _factory.Services.GetRequiredService<HubManager>().Emit(new AsnSyncFillingDto(asn, Filling(7, 50), 9));

        var message = await ReceiveAsync(socket);
        Assert.Equal("asf", (string)message["topic"]);
        Assert.Equal(9, (int)message["data"]!["lastOperationNumber"]!);
        var page = await Seed.GetAsync(op, "/api/operation?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("AsnId", asn.Id));
        Assert.Equal(7, (long)page["content"]![0]!["externalNumber"]!);
        Assert.Equal("sync-asn", (string)page["content"]![0]!["asnName"]);
    }

    [Fact]
    public async Task AdditiveEndOfFillingLinksItsOperationWhicheverComesFirst()
    {
        var op = await _factory.CreateUserClientAsync("add-op", "secret1", UserRole.Operator);
        var asn = await Seed.AsnAsync(_factory, "add-asn");
        var additive = await Seed.AddAsync(_factory, new AdditiveAsnModel { Name = "add-1", UnitId = asn.UnitId, Type = EntityType.Additive, AsnId = asn.Id });
        var hub = _factory.Services.GetRequiredService<HubManager>();
        var additiveReport = (uint number) => new AdditiveOperationInfoModel
        {
            NumberOfOperation = number, TimeStart = DateTime.Now, TimeFinish = DateTime.Now, Volume = 0.5f, MeanDensity = 900, MeanTemperature = 21
        };

        // The operation first, then its additive report.
        using (var scope = _factory.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, Filling(1, 10, additive: 11));
        }
        hub.Emit(new AdditiveEndFillingDto(additive, additiveReport(11)));
        // The additive report first, then its operation.
        hub.Emit(new AdditiveEndFillingDto(additive, additiveReport(12)));
        var additives = await Seed.WaitAsync(op, "/api/additive-operation?page=0&size=10&orderBy=NumberOfOperation&direction=asc", u => (int)u["totalRows"]! == 2);
        using (var scope = _factory.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, Filling(2, 10, additive: 12));
        }

        Assert.Equal(21f, (float)additives["content"]![0]!["meanTemperature"]!);
        Assert.Equal("add-1", (string)additives["content"]![0]!["additiveAsnName"]);
        Assert.Equal(1f, (float)additives["volume"]!);
        // The handlers run apart from the emit: wait until both operations carry their link.
        var operations = await Seed.WaitAsync(op, "/api/operation?page=0&size=10&orderBy=ExternalNumber&direction=asc&filters=" + Seed.Filter("AsnId", asn.Id),
            u => u["content"]!.Count() == 2 && u["content"]!.All(o => o["additiveOperationId"]!.Type != Newtonsoft.Json.Linq.JTokenType.Null));
        Assert.Equal((long)additives["content"]![0]!["id"]!, (long?)operations["content"]![0]!["additiveOperationId"]);
        Assert.Equal((long)additives["content"]![1]!["id"]!, (long?)operations["content"]![1]!["additiveOperationId"]);
        Assert.Equal("add-1", (string)operations["content"]![1]!["additiveAsnName"]);
    }

    [Fact]
    public async Task OperationArchivePagesFiltersAndTotalsEveryFilteredRow()
    {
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

        var page = await Seed.GetAsync(op, "/api/operation?page=1&size=2&orderBy=Volume&direction=asc&filters=" + Seed.Filter("AsnId", asn.Id));
        Assert.Equal(3, (int)page["totalRows"]!);
        Assert.Equal(2, (int)page["totalPages"]!);
        Assert.Equal(30f, (float)Assert.Single(page["content"]!)["volume"]!);
        Assert.Equal(60f, (float)page["volume"]!);
        Assert.Equal(30f, (float)page["mass"]!);

        var none = await Seed.GetAsync(op, "/api/operation?page=0&size=2&orderBy=Id&filters=" + Seed.Filter("Volume", 5000, 15));
        Assert.Equal(0f, (float)none["volume"]!);
        // Paging asks for an order.
        Assert.Equal(HttpStatusCode.BadRequest, (await op.GetAsync("/api/operation?page=0&size=2")).StatusCode);
    }
}
