/*
 * Drives the operator and witness shift endpoints over HTTP with clients logged in per role,
 * seeding documents, ASNs and operations directly. A witness shift needs an open operator shift,
 * and each shift closes only once its checks pass. A refused precondition answers 412 with the
 * exception's name in the body, which shows which rule failed, while closing with nothing open
 * answers 204. CloseOperatorShiftMode is changed at runtime through IWritableOptions and set back
 * to 0 in a finally, so later tests see the default mode.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core.Common;
using Sakura.Core.Unit;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Operations;

/// <summary>
/// Operator and witness shifts: open, close, the current shifts, the archive and the write-off.
/// </summary>
[Collection(OperationsCollection.Name)]
public class ShiftTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// Shared by every test of the class; clients, services and the settings writer come from it.
    /// </summary>
    private readonly SakuraFactory _factory;

    public ShiftTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    [Fact]
    public async Task OperatorShiftOpensShowsAsCurrentClosesAndIsArchived()
    {
        var op = await _factory.CreateUserClientAsync("shift-op", "secret1", UserRole.Operator);
        var witness = await _factory.CreateUserClientAsync("shift-nobody", "secret1", UserRole.Witness);

        // A witness may not open an operator shift: 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await witness.PostAsync("/api/operator-shift", null)).StatusCode);
        // Closing when no shift is open is not an error, only 204.
        Assert.Equal(HttpStatusCode.NoContent, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);

        var opened = await op.PostAsync("/api/operator-shift", null);
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        // A second open by the same operator is refused with 412.
        Assert.Equal(412, (int)(await op.PostAsync("/api/operator-shift", null)).StatusCode);
        var current = await Seed.GetAsync(witness, "/api/shift/current");
        Assert.Equal("shift-op", (string)current["operatorShift"]!["userName"]);
        // The witness can read the current shifts; no witness shift is open, so that part is null.
        Assert.Null(current["witnessShift"]!.ToObject<object>());

        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);
        Assert.Null((await Seed.GetAsync(op, "/api/shift/current"))["operatorShift"]!.ToObject<object>());
        // The archive filter takes the nested path user.name.
        var archive = await Seed.GetAsync(op, "/api/shift?page=0&size=10&orderBy=Id&filters=" + Seed.Filter("user.name", "shift-op"));
        Assert.Equal(1, (int)archive["totalRows"]!);
        Assert.Equal("shift-op", (string)archive["content"]![0]!["userName"]);
        // The archived shift has an end time once closed.
        Assert.NotNull(archive["content"]![0]!["endTime"]!.ToObject<DateTimeOffset?>());
    }

    [Fact]
    public async Task CloseMode1RefusesWhileADocumentIsUnsignedOrAnOperationUnlinked()
    {
        var op = await _factory.CreateUserClientAsync("mode-op", "secret1", UserRole.Operator);
        var options = _factory.Services.GetRequiredService<IWritableOptions<AppSettings>>();
        var asn = await Seed.AsnAsync(_factory, "mode-asn");
        var type = await Seed.AddAsync(_factory, new DocumentTypeModel { Name = "TTN", IsActual = true, Created = DateTimeOffset.Now });
        // Mode 1 makes closing check the shift's documents and the operations saved during it.
        options.Update(u => u.ShiftSettings.CloseOperatorShiftMode = 1);
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
            var shiftId = (int)(await Seed.GetAsync(op, "/api/shift/current"))["operatorShift"]!["id"]!;
            // A document tied to the current shift by its id, with no close time yet, so the close
            // is refused.
            var document = await Seed.AddAsync(_factory, new DocumentModel { DocumentTypeId = type.Id, Number = "1", ShiftId = shiftId, CreatedAt = DateTimeOffset.Now });
            Assert.Equal(412, (int)(await op.PostAsync("/api/operator-shift/close", null)).StatusCode);

            // Setting the close time removes the document refusal, so the next refusal comes from
            // the operation.
            document.ClosedAt = DateTimeOffset.Now;
            await Seed.UpdateAsync(_factory, document);
            using (var scope = _factory.Services.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, new BaseFillingModel
                {
                    StartTime = DateTime.Now, EndTime = DateTime.Now, Volume = 10, Type = TypeOfOperation.Lower, Algorithm = "A"
                });
            }
            // An operation saved during the shift now blocks the close, reported as
            // ExistLinkedDataException.
            var refused = await op.PostAsync("/api/operator-shift/close", null);
            Assert.Equal(412, (int)refused.StatusCode);
            Assert.Contains("ExistLinkedDataException", await refused.Content.ReadAsStringAsync());

            // With mode 0 the same shift closes despite the operation.
            options.Update(u => u.ShiftSettings.CloseOperatorShiftMode = 0);
            Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);
        }
        finally
        {
            // Restores mode 0 even when an assertion above failed.
            options.Update(u => u.ShiftSettings.CloseOperatorShiftMode = 0);
        }
    }

    [Fact]
    public async Task WitnessShiftNeedsTheOperatorShiftAndClosesOnceItsChecksAreWrittenOff()
    {
        var op = await _factory.CreateUserClientAsync("w-op", "secret1", UserRole.Operator);
        var witness = await _factory.CreateUserClientAsync("w-witness", "secret1", UserRole.Witness);
        // The ASN starts in verification, so its fillings create checks for the witness shift.
        var asn = await Seed.AsnAsync(_factory, "w-asn", AsnState.Verification);

        // With no operator shift open, the witness shift is refused with
        // OperatorShiftNotOpenException.
        var refused = await witness.PostAsync("/api/witness-shift", null);
        Assert.Equal(412, (int)refused.StatusCode);
        Assert.Contains("OperatorShiftNotOpenException", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await witness.PostAsync("/api/witness-shift", null)).StatusCode);
        Assert.Equal("w-witness", (string)(await Seed.GetAsync(op, "/api/shift/current"))["witnessShift"]!["userName"]);

        // A filling of the ASN in verification makes a check of the witness shift.
        using (var scope = _factory.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IOperationService>().SaveOperation(asn.Id, new BaseFillingModel
            {
                StartTime = DateTime.Now, EndTime = DateTime.Now, Volume = 10, Type = TypeOfOperation.Lower, Algorithm = "A"
            });
        }
        // The new check is not yet written off, so the witness shift won't close.
        Assert.Equal(412, (int)(await witness.PostAsync("/api/witness-shift/close", null)).StatusCode);

        // Writes off the shift's checks and returns them, here one check marked as written off.
        var writtenOff = await witness.PostAsync("/api/witness-shift/operation-written-off", null);
        Assert.Equal(HttpStatusCode.OK, writtenOff.StatusCode);
        var checks = Newtonsoft.Json.Linq.JArray.Parse(await writtenOff.Content.ReadAsStringAsync());
        Assert.True((bool)Assert.Single(checks)["writtenOff"]!);

        // Still refused while the ASN is in verification.
        var underVerification = await witness.PostAsync("/api/witness-shift/close", null);
        Assert.Contains("AsnUnderVerificationException", await underVerification.Content.ReadAsStringAsync());
        // Moving the ASN to Work and saving it removes the last refusal.
        asn.State = AsnState.Work;
        await Seed.UpdateAsync(_factory, asn);

        Assert.Equal(HttpStatusCode.OK, (await witness.PostAsync("/api/witness-shift/close", null)).StatusCode);
        // A second close finds nothing open and answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await witness.PostAsync("/api/witness-shift/close", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);
    }

    [Fact]
    public async Task ClosingAShiftKeepsItsUsersLaterChanges()
    {
        var op = await _factory.CreateUserClientAsync("pw-op", "secret1", UserRole.Operator);
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift", null)).StatusCode);
        using (var scope = _factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManagerService>();
            // Found by the old password; the new one is set in the same scope.
            var user = (await users.FindAccountAsync("pw-op", "secret1"))!;
            await users.UpdatePasswordAsync(user.Id, "secret2");
        }

        // The close happens after the user row changed in another scope.
        Assert.Equal(HttpStatusCode.OK, (await op.PostAsync("/api/operator-shift/close", null)).StatusCode);
        // Logging in with the new password shows the close left the changed password in place.
        await _factory.LoginAsync("pw-op", "secret2");
    }
}
