/*
 * Builds the shared state for the report tests on top of NormalModeFixture. InitializeAsync first
 * starts the base fixture. It then creates the users, the operator's open shift, a document type,
 * and a unit with an ASN and two saved operations. This order matters because each step uses ids
 * or the shift from the ones before it. The tests reach this state through the properties and use
 * TemplateAsync and Ok to upload templates and check responses.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core.Unit;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Reports;

/// <summary>
/// The program on a database of its own, with document type 1 allowed for filling documents, and
/// what every report test reads: an administrator, an operator (with a last name) whose shift is
/// open, the document type 1, a unit with an ASN and two operations ended in that shift.
/// </summary>
public class ReportFixture : NormalModeFixture
{

    public HttpClient Admin { get; private set; }
    public HttpClient Operator { get; private set; }
    public int UnitId { get; private set; }
    public int AsnId { get; private set; }
    public int DocumentTypeId { get; private set; }
    public List<OperationModel> Operations { get; } = new();

    protected override void ChangeAppSettings(JObject appSettings)
    {
        // Id 1 is the document type created in InitializeAsync, the first in this database;
        // filling documents of any other type are refused.
        appSettings["FillingSettings"]!["DocumentTypeIds"] = new JArray(1);
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        Admin = await Factory.CreateUserClientAsync("report-admin", "admin-pass-1", UserRole.Administrator);
        int operatorId;
        using (var scope = Factory.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManagerService>();
            var user = await users.CreateAsync(new UserModel { Name = "Ivan", LastName = "Petrov", Password = "oper-pass-1", Roles = new[] { UserRole.Operator }, IsActual = true });
            // A user made by CreateAsync alone has no password history, and login refuses such a
            // user as expired. Setting the password again gives it one.
            await users.UpdatePasswordAsync(user.Id, "oper-pass-1");
            operatorId = user.Id;
        }
        Operator = await Factory.LoginAsync("Ivan", "oper-pass-1");
        // The shift is opened before the operations are saved, so they end inside it.
        await Ok(Operator.PostAsync("/api/operator-shift", null));

        // With pattern WB-{0} and current number 7, the first document of this type is numbered
        // WB-7.
        DocumentTypeId = (int)(await Ok(Admin.PostAsync("/api/document-type", SakuraFactory.Json(new
        {
            name = "Waybill", shortName = "WB", patternNumber = "WB-{0}", currentNumber = 7, isActual = true, templateReportIds = new int[0]
        }))))["id"];
        UnitId = (int)(await Ok(Admin.PostAsync("/api/unit", SakuraFactory.Json(new { name = "Unit 1", pollingRate = 1000 }))))["id"];
        AsnId = (int)(await Ok(Admin.PostAsync($"/api/unit/{UnitId}/asn", SakuraFactory.Json(new { name = "ASN-7" }))))["id"];

        using (var scope = Factory.Services.CreateScope())
        {
            var operations = scope.ServiceProvider.GetRequiredService<IOperationService>();
            // Volumes 1000.5 and 500.25, with mass at 0.8 of each (800.4 and 400.2), give totals
            // of 1500.75 and 1200.6 for the reports.
            foreach (var (volume, number) in new[] { (1000.5f, 1u), (500.25f, 2u) })
            {
                Operations.Add(await operations.SaveOperation(AsnId, new BaseFillingModel
                {
                    NumberOperation = number, StartTime = DateTime.Now.AddMinutes(-1), EndTime = DateTime.Now,
                    Dose = 1000, Volume = volume, Mass = volume * 0.8f, MeanDensity = 800, MeanTemperature = 15
                }));
            }
            // Events go to the database in 10 s batches; one of the operator's, written at once.
            await scope.ServiceProvider.GetRequiredService<IEventRepository>().CreateAsync(new EventModel
            {
                Action = EventAction.OpenShift, Time = DateTimeOffset.Now, UserId = operatorId, Payload = "{}"
            });
        }
    }

    /// <summary>
    /// Uploads a template through api/template-report and gives its id.
    /// </summary>
    public async Task<int> TemplateAsync(string fileName, byte[] content, int resource = 0)
    {
        // The template bytes travel as base64; resource 0, the default, matches none of the seeded
        // resource numbers.
        var created = await Ok(Admin.PostAsync("/api/template-report", SakuraFactory.Json(new
        {
            name = fileName, templateFilename = fileName, templateContent = Convert.ToBase64String(content),
            resource, isActual = true
        })));
        return (int)created["id"];
    }

    /// <summary>
    /// Awaits the request and fails the test with the status code and body unless it succeeded. It
    /// then gives the parsed JSON, or null for an empty body.
    /// </summary>
    public static async Task<JToken> Ok(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {body}");
        return body.Length == 0 ? null : JToken.Parse(body);
    }
}
