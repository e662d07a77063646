/*
 * Drives the filling-document API and every print endpoint against the data ReportFixture seeds,
 * and checks what comes back. Templates are uploaded as bytes through the fixture and rendered by
 * the server. Results are read back as html text, or as xlsx and docx files opened with ClosedXML
 * and the OpenXml SDK. Text and File fail a test with the status and body of any unsuccessful
 * response. Save and Docx build template files in memory, and ReadDocx splits a rendered docx into
 * its first paragraph and its table rows. All tests share one fixture and its database.
 */
using System.Net;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Modules.Alarm.Interfaces;
using Sakura.Modules.Alarm.Models;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.EntitySignal.Interfaces;
using Sakura.Modules.EntitySignal.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;
using Sakura.Tests.Infrastructure;
using static Sakura.Tests.Reports.ReportFixture;

namespace Sakura.Tests.Reports;

/// <summary>
/// Filling documents and the print endpoints, with html, xlsx and docx templates.
/// </summary>
public class ReportTests : IClassFixture<ReportFixture>
{
    private readonly ReportFixture _fixture;

    public ReportTests(ReportFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task FillingDocumentIsFilledLinkedPrintedAndClosed()
    {
        var client = _fixture.Operator;
        // Only the types of the filling settings get documents.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/filling-document/2", null)).StatusCode);
        // The first document of type 1 takes the number WB-7 from the fixture's pattern and
        // current number.
        var document = await Ok(client.PostAsync("/api/filling-document/1", null));
        Assert.Equal("WB-7", (string)document["number"]);
        var id = (long)document["id"];

        await Ok(client.PutAsync($"/api/filling-document/{id}", SakuraFactory.Json(new { number = "WB-7a", data = new { driver = "Sidorov", seal = 42 } })));
        // The body is a bare JSON array of the fixture's two operation ids.
        await Ok(client.PostAsync($"/api/filling-document/{id}/operation", SakuraFactory.Json(_fixture.Operations.Select(u => u.Id))));

        var read = await Ok(client.GetAsync($"/api/filling-document/{id}"));
        Assert.Equal("WB-7a", (string)read["number"]);
        Assert.Equal("Sidorov", (string)read["data"]["driver"]);
        Assert.Equal(2, read["operations"].Count());
        var page = await Ok(client.GetAsync("/api/filling-document?page=0&size=10&orderBy=Id"));
        // The paged list carries the linked operations too, not only the single read.
        Assert.Equal(2, page["content"].Single()["operations"].Count());

        // Data.Shift.User.LastName reaches the operator through the document's shift. Round with
        // no decimals takes 1000.5 to 1001 and 500.25 to 501.
        var template = await _fixture.TemplateAsync("Document.html", Encoding.UTF8.GetBytes(
            "<h1>{{Data.Document.Number}} {{Data.Document.Data.driver}} {{Data.Shift.User.LastName}}</h1>" +
            "{{#each Data.Operations}}<p>{{AsnName}} {{Round Volume}}</p>{{/each}}"));
        var html = await Text(client.GetAsync($"/api/filling-document/{id}/document/{template}"));
        Assert.Contains("<h1>WB-7a Sidorov Petrov</h1>", html);
        Assert.Contains("<p>ASN-7 1001</p>", html);
        Assert.Contains("<p>ASN-7 501</p>", html);

        // The operation ids to unlink go in the query string; removing the first leaves one.
        await Ok(client.DeleteAsync($"/api/filling-document/{id}/operation?operationIds={_fixture.Operations[0].Id}"));
        Assert.Single((await Ok(client.GetAsync($"/api/filling-document/{id}")))["operations"]);

        await Ok(client.PostAsync($"/api/filling-document/{id}/close", null));
        // A closed document is no longer changed.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await client.PutAsync($"/api/filling-document/{id}", SakuraFactory.Json(new { number = "X" }))).StatusCode);

        // OperatorName renders the operator's login name, and DateFormat formats ClosedAt with the
        // given pattern, here giving today's date.
        var archive = await _fixture.TemplateAsync("ArchiveDocument.html", Encoding.UTF8.GetBytes(
            "{{#each Data}}<p>{{Number}} {{OperatorName}} {{DateFormat ClosedAt \"dd.MM.yyyy\"}}</p>{{/each}}"));
        Assert.Contains($"<p>WB-7a Ivan {DateTime.Now:dd.MM.yyyy}</p>", await Text(client.GetAsync($"/api/filling-document/print/{archive}?orderBy=Id")));
    }

    [Fact]
    public async Task EveryPrintEndpointFillsTheSeededTemplates()
    {
        var templates = await Ok(_fixture.Admin.GetAsync("/api/template-report"));
        // Keeps, per resource number, the html template with the lowest id, which is the seeded
        // one: templates uploaded by the tests have resource 0 and are created later.
        var seeded = templates
            .Where(u => ((string)u["templateFilename"]).EndsWith(".html"))
            .GroupBy(u => (int)u["resource"]).ToDictionary(g => g.Key, g => g.Min(u => (int)u["id"]));
        // Throws if no html template has that resource number.
        int Seeded(ResourceTypeNumber resource) => seeded[(int)resource];

        using (var scope = _fixture.Factory.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            // Each archive needs rows of its own kind, so an additive ASN with one operation, an
            // alarm, an entity signal and a trend record are written straight through the services
            // and repositories.
            var additiveAsn = await services.GetRequiredService<IAdditiveAsnService>().CreateAsync(_fixture.UnitId, new AdditiveAsnModel { Name = "ADD-1", AsnId = _fixture.AsnId });
            await services.GetRequiredService<IAdditiveOperationService>().SaveOperation(additiveAsn.Id, new AdditiveOperationInfoModel
            {
                NumberOfOperation = 1, TimeStart = DateTime.Now.AddMinutes(-1), TimeFinish = DateTime.Now, Dose = 2, Volume = 2.4f, Mass = 2.1f
            });
            await services.GetRequiredService<IAlarmRepository>().CreateAsync(new AlarmModel { EntityId = _fixture.AsnId, TimeOn = DateTimeOffset.Now, Description = "Overflow", Value = "97", ValueLimit = "95" });
            await services.GetRequiredService<IEntitySignalRepository>().CreateAsync(new EntitySignalModel { EntityId = _fixture.AsnId, TimeOn = DateTimeOffset.Now, Type = AlarmType.Error, Tag = "door", Message = "Door open" });
            // The trend record's JSON values 12.5 and 7 are looked for as table cells in the trend
            // archive.
            await services.GetRequiredService<ITrendDataRepository>().CreateAsync(new TrendDataModel { Time = DateTimeOffset.Now, Data = "{\"1\": 12.5, \"2\": 7}" });
        }
        // Picks the shift whose userName is the operator's login name, the one opened in the
        // fixture.
        var shiftId = (int)(await Ok(_fixture.Admin.GetAsync("/api/shift?page=0&size=10&orderBy=Id")))["content"].Single(u => (string)u["userName"] == "Ivan")["id"];

        // The expected totals agree with the fixture's data taken up to whole numbers. 1501 comes
        // from 1000.5 + 500.25 = 1500.75, 1201 from the masses 800.4 + 400.2 = 1200.6, and 3 from
        // the additive volume 2.4.
        var cases = new (HttpClient Client, string Url, string[] Expected)[]
        {
            (_fixture.Admin, $"/api/operation/print/{Seeded(ResourceTypeNumber.ArchiveOperation)}?orderBy=Id&direction=asc", new[] { "<b> 1501 </b>", "<b> 1201 </b>", "ASN-7" }),
            (_fixture.Admin, $"/api/additive-operation/print/{Seeded(ResourceTypeNumber.ArchiveAdditiveOperation)}?orderBy=Id&direction=asc", new[] { "<b> 3 </b>", "ADD-1" }),
            (_fixture.Admin, $"/api/shift/print/{Seeded(ResourceTypeNumber.ArchiveShift)}?orderBy=Id", new[] { "Ivan" }),
            (_fixture.Admin, $"/api/shift/{shiftId}/print/{Seeded(ResourceTypeNumber.Shift)}", new[] { "<b>Petrov Ivan", "<b> 1501 </b>", "Открыта смена" }),
            (_fixture.Operator, $"/api/operator-shift/report/{Seeded(ResourceTypeNumber.Shift)}", new[] { "<b>Petrov Ivan", "<b> 1201 </b>" }),
            (_fixture.Admin, $"/api/event/print/{Seeded(ResourceTypeNumber.ArchiveEvent)}?orderBy=Id&direction=asc", new[] { "Создание контроллера", "report-admin" }),
            (_fixture.Admin, $"/api/alarm/print/{Seeded(ResourceTypeNumber.ArchiveAlarm)}?orderBy=Id&direction=asc", new[] { "Overflow", "<td>95</td>" }),
            (_fixture.Admin, $"/api/entity-signal/print/{Seeded(ResourceTypeNumber.ArchiveEntitySignal)}?orderBy=Id&direction=asc", new[] { "Door open", "ASN-7" }),
            (_fixture.Admin, $"/api/trend/print/{Seeded(ResourceTypeNumber.ArchiveTrend)}", new[] { "<td>12.5</td>", "<td>7</td>" }),
        };
        foreach (var (client, url, expected) in cases)
        {
            var html = await Text(client.GetAsync(url));
            foreach (var text in expected)
            {
                // On failure the message names the url and the missing text, with the whole page.
                Assert.True(html.Contains(text), $"{url}: no {text} in {html}");
            }
        }

        // The seeded xlsx templates open and get their list rows filled from the same data.
        var xlsx = templates
            .Where(u => ((string)u["templateFilename"]).EndsWith(".xlsx")).ToDictionary(u => (string)u["templateFilename"], u => (int)u["id"]);
        // Row 2 is the first filled list row. E2 of the operation archive holds the first
        // operation's volume, and C2 of the alarm workbook, printed here for entity signals, holds
        // the signal's message.
        foreach (var (url, cell, expected) in new[]
        {
            ($"/api/operation/print/{xlsx["ArchiveOperation.xlsx"]}?orderBy=Id&direction=asc", "E2", "1000.5"),
            ($"/api/entity-signal/print/{xlsx["ArchiveAlarm.xlsx"]}?orderBy=Id&direction=asc", "C2", "Door open"),
        })
        {
            var (content, _) = await File(_fixture.Admin.GetAsync(url));
            using var workbook = new XLWorkbook(new MemoryStream(content));
            // The value is read with invariant culture, so the decimal point does not follow the
            // machine's culture.
            Assert.Equal(expected, workbook.Worksheet(1).Cell(cell).Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The free report has no seeded template: one of ours, with the helpers.
        var report = await _fixture.TemplateAsync("Report.html", Encoding.UTF8.GetBytes(
            "{{User.Name}}{{#each Data}}<p>{{name}} {{Mul qty 2}} {{Round price 1}}</p>{{/each}}"));
        var free = await Text(_fixture.Admin.PostAsync($"/api/report/print/{report}", SakuraFactory.Json(new[] { new { name = "Diesel", qty = 3, price = 51.23 } })));
        Assert.Contains("report-admin<p>Diesel 6 51.3</p>", free);

        // A template id that does not exist gives 404, both on a GET print and on the free report.
        Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Admin.GetAsync("/api/operation/print/9999?orderBy=Id")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Admin.PostAsync("/api/report/print/9999", SakuraFactory.Json(new object[0]))).StatusCode);
    }

    [Fact]
    public async Task XlsxTemplateGetsItsCellsAndListRowsFilled()
    {
        // Row 2 is a list row: its tags name Data/Operations, so it is repeated once per operation
        // and the Total row under it moves down. With two operations the copies fill rows 2 and 3,
        // and Total lands on row 4.
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Report");
        // The tags mix case (user, Data, data) and all of them resolve.
        sheet.Cell("A1").Value = "Operator: {{user.Name}}";
        sheet.Cell("A2").Value = "{{Data/Operations.AsnName}}";
        sheet.Cell("B2").Value = "{{Data/Operations.Volume}}";
        sheet.Cell("A3").Value = "Total";
        sheet.Cell("B3").Value = "{{data.TotalVolume}}";
        // Save hands workbook.SaveAs a stream and gives back the bytes written.
        var template = await _fixture.TemplateAsync("Operations.xlsx", Save(workbook.SaveAs));

        var (content, type) = await File(_fixture.Operator.GetAsync($"/api/operation/print/{template}?orderBy=Id&direction=asc"));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", type);
        using (var filled = new XLWorkbook(new MemoryStream(content)))
        {
            var rows = filled.Worksheet(1);
            Assert.Equal("Operator: Ivan", rows.Cell("A1").GetText());
            Assert.Equal("ASN-7", rows.Cell("A2").GetText());
            // Volumes stay numbers in the cells and are read back with GetDouble.
            Assert.Equal(1000.5, rows.Cell("B2").GetDouble());
            Assert.Equal("ASN-7", rows.Cell("A3").GetText());
            Assert.Equal(500.25, rows.Cell("B3").GetDouble());
            Assert.Equal("Total", rows.Cell("A4").GetText());
            // 1500.75 is 1000.5 + 500.25, filled in unrounded.
            Assert.Equal(1500.75, rows.Cell("B4").GetDouble());
        }

        // The free report: a list of rows as data.
        using var free = new XLWorkbook();
        // Here row 1 is the list row, so the second posted item lands on row 2.
        free.AddWorksheet("Report").Cell("A1").Value = "{{Data.name}}";
        free.Worksheet(1).Cell("B1").Value = "{{Data.qty}}";
        var freeTemplate = await _fixture.TemplateAsync("Free.xlsx", Save(free.SaveAs));
        var (bytes, _) = await File(_fixture.Operator.PostAsync($"/api/report/print/{freeTemplate}", SakuraFactory.Json(new[] { new { name = "Diesel", qty = 3 }, new { name = "Petrol", qty = 5 } })));
        using var freeFilled = new XLWorkbook(new MemoryStream(bytes));
        Assert.Equal("Petrol", freeFilled.Worksheet(1).Cell("A2").GetText());
        Assert.Equal(5, freeFilled.Worksheet(1).Cell("B2").GetDouble());
    }

    [Fact]
    public async Task DocxTemplateGetsItsTagsAndTableRowsFilled()
    {
        // The paragraph takes single values; the table's only row, tagged with data/Operations, is
        // repeated per operation.
        var template = await _fixture.TemplateAsync("Operations.docx", Docx(
            "Operator {{user/LastName}}, total {{data/TotalVolume}}", "{{data/Operations.AsnName}}", "{{data/Operations.Volume}}"));
        var (content, type) = await File(_fixture.Operator.GetAsync($"/api/operation/print/{template}?orderBy=Id&direction=asc"));
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", type);
        var (text, rows) = ReadDocx(content);
        // 1500.75 is the fixture's two volumes summed.
        Assert.Equal("Operator Petrov, total 1500.75", text);
        Assert.Equal(new[] { "ASN-7|1000.5", "ASN-7|500.25" }, rows);

        // The free report's rows are dictionaries.
        var freeTemplate = await _fixture.TemplateAsync("Free.docx", Docx("{{user/Name}}", "{{data.name}}", "{{data.qty}}"));
        var (free, _) = await File(_fixture.Operator.PostAsync($"/api/report/print/{freeTemplate}", SakuraFactory.Json(new[] { new { name = "Diesel", qty = 3 }, new { name = "Petrol", qty = 5 } })));
        // Each posted object fills one copy of the row, with its qty printed as 3 and 5.
        Assert.Equal(new[] { "Diesel|3", "Petrol|5" }, ReadDocx(free).Rows);
    }

    [Fact]
    public async Task WitnessShiftReportsAndVerificationProtocolDocumentAreRendered()
    {
        var witness = await _fixture.Factory.CreateUserClientAsync("Witness W", "witness-pass-1", UserRole.Witness);
        // The witness opens its own shift, so ShiftManager holds a witness shift for the records
        // below.
        await Ok(witness.PostAsync("/api/witness-shift", null));
        int id;
        using (var scope = _fixture.Factory.Services.CreateScope())
        {
            var shifts = scope.ServiceProvider.GetRequiredService<ShiftManager>();
            // The record ties the fixture's second operation, volume 500.25, to the operator's and
            // the witness's current shifts as ShiftManager holds them.
            await scope.ServiceProvider.GetRequiredService<IOperationVerificationRepository>().CreateAsync(new OperationVerificationModel
            {
                AsnId = _fixture.AsnId, Operation = _fixture.Operations[1], CreatedAt = DateTime.Now,
                OperatorShiftId = shifts.OperatorShift.Id, WitnessShiftId = shifts.WitnessShift.Id
            });
            // As VerificationProtocolService.Create makes it, but with a document type: Create leaves
            // DocumentTypeId 0, which the foreign key refuses (the verification issue's part).
            id = (await scope.ServiceProvider.GetRequiredService<IVerificationProtocolRepository>().CreateAsync(new VerificationProtocolModel
            {
                AsnId = _fixture.AsnId,
                Document = new DocumentModel { Number = "?", CreatedAt = DateTimeOffset.Now, ShiftId = shifts.WitnessShift.Id, DocumentTypeId = _fixture.DocumentTypeId }
            })).Id;
        }

        var shiftTemplate = await _fixture.TemplateAsync("Witness.html", Encoding.UTF8.GetBytes(
            "{{shift.User.Name}}{{#each operations}}<p>{{Operation.Volume}}</p>{{/each}}"));
        // Both witness-shift endpoints render the same template from the shift and its
        // verifications: the witness's name and the one verified volume.
        Assert.Equal("Witness W<p>500.25</p>", await Text(witness.GetAsync($"/api/witness-shift/report/{shiftTemplate}")));
        Assert.Equal("Witness W<p>500.25</p>", await Text(witness.GetAsync($"/api/witness-shift/operation-written-off/{shiftTemplate}")));
        // An unknown template id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await witness.GetAsync("/api/witness-shift/report/9999")).StatusCode);

        // The protocol gets its calibration point and ambient temperature before rendering; 21.5
        // prints as given.
        await Ok(witness.PutAsync($"/api/verification-protocol/{id}", SakuraFactory.Json(new { calibrationPoint = "P-3", ambientTemperature = 21.5 })));
        var protocolTemplate = await _fixture.TemplateAsync("Protocol.html", Encoding.UTF8.GetBytes(
            "{{Asn.Name}} {{CalibrationPoint}} {{AmbientTemperature}} {{Document.Shift.User.Name}}"));
        Assert.Equal("ASN-7 P-3 21.5 Witness W", await Text(witness.GetAsync($"/api/verification-protocol/{id}/document/{protocolTemplate}")));
    }

    /// <summary>
    /// The resource numbers of the seeded templates, counted from 1 in this order, are compared
    /// with each template's resource field.
    /// </summary>
    private enum ResourceTypeNumber
    {
        Shift = 1, ArchiveOperation, ArchiveAdditiveOperation, ArchiveShift, ArchiveEvent, ArchiveEntitySignal, ArchiveDocument, ArchiveAlarm, ArchiveTrend
    }

    /// <summary>
    /// Awaits the request and fails with the status and body unless it succeeded. It then gives the
    /// body as text.
    /// </summary>
    private static async Task<string> Text(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>
    /// Like Text, but gives the raw bytes and the media type of the Content-Type header, or null
    /// when there is none.
    /// </summary>
    private static async Task<(byte[] Content, string Type)> File(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var content = await response.Content.ReadAsByteArrayAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {Encoding.UTF8.GetString(content)}");
        return (content, response.Content.Headers.ContentType?.MediaType);
    }

    /// <summary>
    /// Runs a save action against an in-memory stream and returns what it wrote.
    /// </summary>
    private static byte[] Save(Action<Stream> save)
    {
        using var stream = new MemoryStream();
        save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// A docx of one paragraph and a table of one row with two cells.
    /// </summary>
    private static byte[] Docx(string paragraph, string cell1, string cell2)
    {
        using var stream = new MemoryStream();
        // The document is disposed before the stream is read, so the whole package has been
        // written first.
        using (var document = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            TableCell Cell(string text) => new(new Paragraph(new Run(new Text(text))));
            document.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text(paragraph))),
                new Table(new TableRow(Cell(cell1), Cell(cell2)))));
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Gives the first paragraph's text and, for each table row, its cells' texts joined with |.
    /// </summary>
    private static (string Text, string[] Rows) ReadDocx(byte[] content)
    {
        using var document = WordprocessingDocument.Open(new MemoryStream(content), false);
        var body = document.MainDocumentPart!.Document.Body!;
        return (body.Elements<Paragraph>().First().InnerText,
            body.Descendants<TableRow>().Select(r => string.Join("|", r.Elements<TableCell>().Select(c => c.InnerText))).ToArray());
    }

    [Fact]
    public async Task DocumentWithoutAShiftIsPrintedAndRoundStepsUpOnlyPastItsValue()
    {
        long id;
        using (var scope = _fixture.Factory.Services.CreateScope())
        {
            // The document is written with no ShiftId, so the print has no shift to follow; Data
            // is an empty dictionary.
            id = (await scope.ServiceProvider.GetRequiredService<IDocumentRepository>().CreateAsync(new DocumentModel
            {
                Number = "WB-0", CreatedAt = DateTimeOffset.Now, DocumentTypeId = _fixture.DocumentTypeId, Data = new Dictionary<string, object>()
            })).Id;
        }
        // 1.1 × 100 is a hair above 110 in binary.
        var template = await _fixture.TemplateAsync("NoShift.html", Encoding.UTF8.GetBytes("{{Data.Document.Number}}|{{Data.Shift.User.Name}}|{{Round 1.1 2}}"));
        // The missing shift prints as an empty field instead of failing, and Round 1.1 2 stays 1.1
        // rather than going up to 1.11.
        Assert.Equal("WB-0||1.1", await Text(_fixture.Admin.GetAsync($"/api/filling-document/{id}/document/{template}")));
    }
}
