/*
 * Runs one witness's verification of an ASN end to end through the HTTP API, with an operator
 * client alongside. Both users open their shifts only after the app settings allow the seeded
 * document type for filling documents. The witness then opens a protocol. A filling saved through
 * IOperationService on the ASN under verification then shows up as a check already linked to that
 * protocol. The check is unlinked and relinked, then measured. The protocol is edited, read,
 * listed and closed, and its close is finally looked up among the stored events.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// A witness verifies an ASN: a protocol, the checks its fillings make, bound and measured, then
/// closed.
/// </summary>
[Collection(OperationsCollection.Name)]
public class VerificationTests : IClassFixture<NormalModeFixture>
{
    private readonly SakuraFactory _factory;

    public VerificationTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    [Fact]
    public async Task ProtocolOfAnAsnInVerificationGetsItsChecksBoundMeasuredAndClosed()
    {
        var op = await _factory.CreateUserClientAsync("v-op", "secret1", UserRole.Operator);
        var witness = await _factory.CreateUserClientAsync("v-witness", "secret1", UserRole.Witness);
        // Only this ASN, in state Verification, may get a protocol; the second one, left in its
        // default state, is there to be refused.
        var asn = await Seed.AsnAsync(_factory, "v-asn", AsnState.Verification);
        var working = await Seed.AsnAsync(_factory, "v-working");
        var type = await Seed.AddAsync(_factory, new DocumentTypeModel { Name = "VP", IsActual = true, Created = DateTimeOffset.Now });
        // Filling documents take only the types listed here; the update changes the running
        // settings and is not undone here.
        _factory.Services.GetRequiredService<IWritableOptions<AppSettings>>().Update(u => u.FillingSettings.DocumentTypeIds = [type.Id]);
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await witness.PostAsync("/api/witness-shift", null)).StatusCode);

        // Only the witness may open a protocol: the operator gets 403 even for the right ASN.
        Assert.Equal(HttpStatusCode.Forbidden, (await op.PostAsync($"/api/verification-protocol?asnId={asn.Id}", null)).StatusCode);
        var notInVerification = await witness.PostAsync($"/api/verification-protocol?asnId={working.Id}", null);
        // An ASN outside verification is refused, and the response body carries the exception's
        // name.
        Assert.Contains("AsnUnderVerificationException", await notInVerification.Content.ReadAsStringAsync());
        var created = await witness.PostAsync($"/api/verification-protocol?asnId={asn.Id}", null);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var protocolId = (int)JObject.Parse(await created.Content.ReadAsStringAsync())["id"]!;

        using (var scope = _factory.Services.CreateScope())
        {
            // Saving a filling on the ASN under verification is what produces the check; the
            // service comes from a scope of its own, as the test runs outside any request.
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, new BaseFillingModel
            {
                StartTime = DateTime.Now, EndTime = DateTime.Now, Volume = 1002, Type = TypeOfOperation.Lower, Algorithm = "A"
            });
        }
        var checks = await Seed.GetAsync(witness, "/api/operation-verification?page=0&size=10&orderBy=Id");
        var check = Assert.Single(checks["content"]!);
        // The new check is already linked to the open protocol, so its documentId equals the
        // protocol id.
        Assert.Equal(protocolId, (int?)check["documentId"]);
        var checkId = (long)check["id"]!;
        var checkUri = $"/api/verification-protocol/{protocolId}/operation/{checkId}";

        // Linking a check that is already linked gives 400. Deleting the link shows in the list as
        // a null documentId, and after that the same POST succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await witness.PostAsync(checkUri, null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await witness.DeleteAsync(checkUri)).StatusCode);
        Assert.Null((int?)(await Seed.GetAsync(witness, "/api/operation-verification?page=0&size=10&orderBy=Id"))["content"]![0]!["documentId"]);
        Assert.Equal(HttpStatusCode.OK, (await witness.PostAsync(checkUri, null)).StatusCode);

        // 1000 l by the stick at 30 °C on material 2 against the 1002 l the ASN counted.
        var measured = await witness.PutAsync(checkUri, SakuraFactory.Json(new
        {
            materialMeasuringDevice = 2, liquidTemperature = 30, measurementStickV20 = 1000, operation = new { volume = 1002 }
        }));
        Assert.Equal(HttpStatusCode.OK, measured.StatusCode);
        // The relative volume error comes back in the response and is held to a narrow band around
        // 0.1479 rather than to an exact double.
        Assert.InRange((double)JObject.Parse(await measured.Content.ReadAsStringAsync())["relationErrorVolume"]!, 0.1478, 0.1480);

        var updated = await witness.PutAsync($"/api/verification-protocol/{protocolId}", SakuraFactory.Json(new { calibrationPoint = "P1", ambientTemperature = 21 }));
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        // Read through the operator's client: the protocol carries the new calibration point and
        // lists the one linked check, and the paged list holds exactly this one protocol.
        var protocol = await Seed.GetAsync(op, $"/api/verification-protocol/{protocolId}");
        Assert.Equal("P1", (string)protocol["calibrationPoint"]);
        Assert.Equal(checkId, (long)Assert.Single(protocol["operations"]!)["id"]!);
        Assert.Equal(1, (int)(await Seed.GetAsync(op, "/api/verification-protocol?page=0&size=10&orderBy=Id"))["totalRows"]!);

        Assert.Equal(HttpStatusCode.OK, (await witness.PostAsync($"/api/verification-protocol/{protocolId}/close", null)).StatusCode);
        // Closing stamps closedAt on the protocol's document.
        Assert.NotNull((await Seed.GetAsync(op, $"/api/verification-protocol/{protocolId}"))["document"]!["closedAt"]!.ToObject<DateTimeOffset?>());
        // A closed protocol takes no more changes.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await witness.PutAsync($"/api/verification-protocol/{protocolId}", SakuraFactory.Json(new { calibrationPoint = "P2" }))).StatusCode);
        // An unknown protocol id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await op.GetAsync("/api/verification-protocol/999")).StatusCode);

        // EventManager stores events in batches, so Seed.Elapse is called on it before the CloseVP
        // events are queried; exactly one must exist.
        Seed.Elapse<EventManager>(_factory);
        var events = await Seed.GetAsync(op, "/api/event?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("Action", (int)EventAction.CloseVP));
        Assert.Equal("Протокол поверки: <b>?</b>", (string)Assert.Single(events["content"]!)["formatPayload"]);
    }
}
