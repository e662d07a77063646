/*
 * Drives the glossary HTTP endpoints end to end through the shared GlossaryFixture, which supplies
 * a signed-in client per role, SendAsync answering a status and a JSON body, and EventAsync for
 * finding event-log entries. Each test creates records, reads them back, changes and deletes them,
 * then checks the status codes and the formatPayload text of the matching events. The theory runs
 * one create, import, read, update and delete script over eight glossaries. The facts cover rules
 * tied to one resource: unique keys, document types, meta-defined entries, partner contracts and
 * limits, and controller units. Because one fixture instance serves the whole class, records made
 * by one test stay visible to the others.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Sakura.Core.Unit;
using Sakura.Modules.Event.Enums;
using static Sakura.Tests.Glossary.GlossaryFixture;

namespace Sakura.Tests.Glossary;

/// <summary>
/// The glossaries through the HTTP API, signed in as users with the roles the endpoints ask for,
/// and the texts the event log shows for each change.
/// </summary>
public class GlossaryTests : IClassFixture<GlossaryFixture>
{
    /// <summary>
    /// Short aliases so the calls and the (method, url, body) tables below read compactly.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
    /// <summary>
    /// One fixture instance shared by every test in the class, so server state carries over between
    /// tests.
    /// </summary>
    private readonly GlossaryFixture _f;

    public GlossaryTests(GlossaryFixture fixture)
    {
        _f = fixture;
    }

    /// <summary>
    /// url, the field varied between items, the first item, its Add event action, the event text
    /// ({0} the field's value, {1} the id).
    /// </summary>
    public static TheoryData<string, string, string, EventAction, string> Glossaries => new()
    {
        { "/api/car", "number", "{brand:'Kamaz',number:'A123',trailerNumber:'T7',accessCardId:'C1',isActual:true}", EventAction.AddCar, "Машина: <b>Kamaz ({0})</b>" },
        { "/api/driver", "name", "{name:'Ivanov',position:'driver',certification:'B',isActual:true}", EventAction.AddDriver, "Водитель: <b>{0}</b>" },
        { "/api/fueltype", "name", "{name:'AI-92',color:'red',isActual:true,config:{density:0.74,codes:[1,2]}}", EventAction.AddFuelType, "Тип топлива: <b>{0}</b>" },
        { "/api/alarm-priority", "name", "{name:'Urgent',color:'#f00',priority:3,isActual:true}", EventAction.AddAlarmPriority, "Приоритет события: <b>{0}</b>" },
        { "/api/instruction", "code", "{code:'I-1',name:'Stop the pump',reasons:'leak',isActual:true}", EventAction.AddInstruction, "Инструкция: <b>{0}</b>" },
        { "/api/template-report", "name", "{name:'Act',templateFilename:'act.html',templateContent:'PHA+e3tudW1iZXJ9fTwvcD4=',resource:1,isActual:true}", EventAction.AddTemplateReport, "Шаблон: <b>{0}</b>" },
        { "/api/glossary/symbol", "key", "{key:'pump',name:'Pump',script:'return 1;',isActual:true,attributes:[{key:'power',label:'Power',type:'float',required:true,data:[{key:'1',label:'one'}]}]}", EventAction.AddSymbol, "<b>{1}</b>" },
        { "/api/glossary-meta", "name", "{name:'Stations',description:'d',isActual:true,attributes:[{key:'code',label:'Code'}],config:{view:'table'}}", EventAction.AddGlossaryMeta, "<b>{0}</b>" },
    };

    /// <summary>
    /// Assumes each glossary's Add, Update and Delete event actions are consecutive enum values, so
    /// the update is add + 1 and the delete is add + 2. The event text is filled by string.Format
    /// with {0} as the varied field's value and {1} as the new id, so the symbol row's text
    /// "&lt;b&gt;{1}&lt;/b&gt;" expects the id rather than the key.
    /// </summary>
    [Theory]
    [MemberData(nameof(Glossaries))]
    public async Task GlossaryListsGetsCreatesImportsUpdatesAndSoftDeletesWithEvents(string url, string field, string json, EventAction add, string text)
    {
        // The whole script runs as the operator, so every glossary here must accept that role for
        // create, import, update and delete.
        var client = _f.Operator;
        var body = JObject.Parse(json);
        // Original value of the varied field, for example "A123" for the car row; every derived
        // value is built from it.
        var value = (string)body[field];
        // Returns a copy of the body that differs only in the varied field. DeepClone keeps body
        // itself untouched, so the later AssertContains(body, ...) and the imports still see the
        // original value.
        JObject With(string v)
        {
            var item = (JObject)body.DeepClone();
            item[field] = v;
            return item;
        }

        // A successful create answers 200 with the stored record, whose id the rest of the script
        // follows.
        var (status, created) = await SendAsync(client, Post, url, body);
        Assert.Equal(200, status);
        var id = (int)created["id"];
        // Import takes an array and answers the created records in input order, so for the car row
        // the numbers come back as "A123-2" then "A123-3".
        var (_, imported) = await SendAsync(client, Post, url + "/import", new[] { With(value + "-2"), With(value + "-3") });
        Assert.Equal(new[] { value + "-2", value + "-3" }, imported.Select(u => (string)u[field]));
        var (_, list) = await SendAsync(client, Get, url);
        // The list may also hold records from other tests, so it only has to contain the created
        // id and both imported ids.
        Assert.Subset(list.Select(u => (int)u["id"]).ToHashSet(), imported.Select(u => (int)u["id"]).Append(id).ToHashSet());
        // Loose comparison: every field sent must come back unchanged, while fields the server
        // adds, such as id, are ignored.
        AssertContains(body, (await SendAsync(client, Get, $"{url}/{id}")).Body);

        // The update sends the whole body with only the varied field changed, for example
        // "A123-new".
        Assert.Equal(200, (await SendAsync(client, Put, $"{url}/{id}", With(value + "-new"))).Status);
        AssertContains(With(value + "-new"), (await SendAsync(client, Get, $"{url}/{id}")).Body);

        // Delete may answer with any status from 200 to 204.
        Assert.InRange((await SendAsync(client, Delete, $"{url}/{id}")).Status, 200, 204);
        // The deleted record no longer appears in the list, even though its delete event below
        // still carries a deleted marker.
        Assert.DoesNotContain(id, (await SendAsync(client, Get, url)).Body.Select(u => (int)u["id"]));
        // An empty varied field is refused with 400, so that field is required for every glossary.
        Assert.Equal(400, (await SendAsync(client, Post, url, With(""))).Status);

        // Finds the event for this record by action number and entity id, leaving the match to the
        // fixture's EventAsync.
        async Task<JToken> Event(int action) => await _f.EventAsync(u => (int)u["action"] == action && (int?)u["entityId"] == id);
        Assert.Equal(string.Format(text, value, id), (string)(await Event((int)add))["formatPayload"]);
        // The update event shows the new value, e.g. "A123-new" for cars.
        Assert.Equal(string.Format(text, value + "-new", id), (string)(await Event((int)add + 1))["formatPayload"]);
        var deleted = await Event((int)add + 2);
        // The delete event shows the value as it was when deleted, i.e. the updated one.
        Assert.Equal(string.Format(text, value + "-new", id), (string)deleted["formatPayload"]);
        // The raw payload is a JSON string whose "deleted" field must hold a value; that field is
        // what marks the delete as soft.
        Assert.NotEqual(JTokenType.Null, JObject.Parse((string)deleted["payload"])["deleted"].Type);
    }

    /// <summary>
    /// Instruction codes and symbol keys must be unique on both create and update, and copying a
    /// symbol derives the copy's key from the source key.
    /// </summary>
    [Fact]
    public async Task DuplicateInstructionCodeOrSymbolKeyAnswers409AndSymbolCopyTakesKeyCopy()
    {
        var client = _f.Operator;
        Assert.Equal(200, (await SendAsync(client, Post, "/api/instruction", new { code = "DUP", name = "First" })).Status);
        // Reusing a code on create is refused with 409 Conflict.
        Assert.Equal(409, (await SendAsync(client, Post, "/api/instruction", new { code = "DUP", name = "Second" })).Status);
        var other = (int)(await SendAsync(client, Post, "/api/instruction", new { code = "DUP-2", name = "Second" })).Body["id"];
        // Renaming another instruction to a taken code is refused the same way as a create.
        Assert.Equal(409, (await SendAsync(client, Put, $"/api/instruction/{other}", new { code = "DUP", name = "Second" })).Status);

        // Anonymous object reused below as the create body, the expected copy fields and the
        // update body.
        var symbol = new { key = "valve", name = "Valve", script = "return 0;", isActual = true, attributes = new[] { new { key = "open", label = "Open", type = "bool" } } };
        var id = (int)(await SendAsync(client, Post, "/api/glossary/symbol", symbol)).Body["id"];
        // The copy endpoint takes no body and answers the new symbol.
        var (status, copy) = await SendAsync(client, Post, $"/api/glossary/symbol/{id}/copy");
        Assert.Equal(200, status);
        Assert.NotEqual(id, (int)copy["id"]);
        // The copy keeps name, script and attributes, and its key is the source key with "_copy"
        // appended: "valve" becomes "valve_copy".
        AssertContains(JObject.FromObject(new { symbol.name, symbol.script, symbol.attributes, key = "valve_copy" }), copy);
        // A second copy of the same source is refused with 409, since the derived key "valve_copy"
        // is already taken.
        Assert.Equal(409, (await SendAsync(client, Post, $"/api/glossary/symbol/{id}/copy")).Status);
        Assert.Equal(409, (await SendAsync(client, Post, "/api/glossary/symbol", symbol)).Status);
        // The copy cannot be renamed back to the source key "valve".
        Assert.Equal(409, (await SendAsync(client, Put, $"/api/glossary/symbol/{copy["id"]}", symbol)).Status);
        // Symbol events show only the entity id, so the copy's Add event text is its id in bold.
        Assert.Equal($"<b>{copy["id"]}</b>", (string)(await _f.EventAsync(u => (int)u["action"] == (int)EventAction.AddSymbol && (int?)u["entityId"] == (int)copy["id"]))["formatPayload"]);
    }

    /// <summary>
    /// Document types, including the light list of actual ones and a delete refused for linked
    /// data.
    /// </summary>
    [Fact]
    public async Task DocumentTypeGlossaryListsActualOnesAndRefusesToDeleteTheOneFillingSettingsName()
    {
        var client = _f.Operator;
        var type = JObject.FromObject(new
        {
            name = "TTN", shortName = "T", patternNumber = "TTN-{n}", isActual = true, isVisibleInArchive = true, templateReportIds = new[] { 1, 2 },
            layout = new { colNum = 2, rowHeight = 40, items = new[] { new { x = 0, y = 0, w = 1, h = 1, attributeKey = "car" } } },
            attributes = new[] { new { key = "car", label = "Car", type = 2, glossaryId = 3, glossarySyncAttributes = new[] { "number" }, isVisibleInGrid = true } }
        });
        var (status, created) = await SendAsync(client, Post, "/api/document-type", type);
        Assert.Equal(200, status);
        // Expects the first document type to get id 1, so no earlier test in this class may create
        // document types.
        Assert.Equal(1, (int)created["id"]);
        var (_, imported) = await SendAsync(client, Post, "/api/document-type/import", new[]
        {
            new { name = "Waybill", patternNumber = "W-{n}", isActual = false }, new { name = "Bill", patternNumber = "B-{n}", isActual = true }
        });
        // Import answers in input order, so index 1 is "Bill".
        var bill = (int)imported[1]["id"];
        // The list holds the created type plus both imported ones, actual or not.
        Assert.Equal(3, (await SendAsync(client, Get, "/api/document-type")).Body.Count());
        AssertContains(type, (await SendAsync(client, Get, "/api/document-type/1")).Body);
        // The light list keeps only isActual types, as id and name only, and the exact string
        // comparison also fixes the order: "Bill" before "TTN", by name rather than id.
        Assert.Equal(JArray.FromObject(new[] { new { id = bill, name = "Bill" }, new { id = 1, name = "TTN" } }).ToString(),
            (await SendAsync(client, Get, "/api/document-type/light/actual")).Body.ToString());

        // The JObject is changed in place so that it serves as both the update body and the
        // expected value.
        type["name"] = "TTN-2";
        type["layout"]["colNum"] = 3;
        Assert.Equal(200, (await SendAsync(client, Put, "/api/document-type/1", type)).Status);
        AssertContains(type, (await SendAsync(client, Get, "/api/document-type/1")).Body);
        var (refused, error) = await SendAsync(client, Delete, "/api/document-type/1");
        // Deleting type 1 is refused with 412 and the problem title ExistLinkedDataException,
        // while the imported "Bill" can be deleted.
        Assert.Equal(412, refused);
        Assert.Equal("ExistLinkedDataException", (string)error["title"]);
        Assert.Equal(200, (await SendAsync(client, Delete, $"/api/document-type/{bill}")).Status);
        // With "Bill" gone and "Waybill" not actual, only type 1 remains in the light list.
        Assert.Equal(new[] { 1 }, (await SendAsync(client, Get, "/api/document-type/light/actual")).Body.Select(u => (int)u["id"]));
        // An empty patternNumber is refused with 400.
        Assert.Equal(400, (await SendAsync(client, Post, "/api/document-type", new { name = "No pattern", patternNumber = "" })).Status);

        // Each event shows the name current at that moment: the add has the old name, the update
        // the new one, and the delete the deleted type's name.
        foreach (var (action, id, name) in new[] { (EventAction.AddDocumentType, 1, "TTN"), (EventAction.UpdateDocumentType, 1, "TTN-2"), (EventAction.DeleteDocumentType, bill, "Bill") })
        {
            Assert.Equal($"Вид документа: <b>{name}</b>", (string)(await _f.EventAsync(u => (int)u["action"] == (int)action && (int?)u["entityId"] == id))["formatPayload"]);
        }
    }

    /// <summary>
    /// Entries created under one meta definition are listed only under it and keep their free-form
    /// attributes.
    /// </summary>
    [Fact]
    public async Task GlossaryByMetaKeepsTheEntriesOfEachDefinitionWithTheirAttributes()
    {
        var client = _f.Operator;
        var stations = (int)(await SendAsync(client, Post, "/api/glossary-meta", new { name = "Fuel stations", isActual = true, attributes = new[] { new { key = "code" } } })).Body["id"];
        var tanks = (int)(await SendAsync(client, Post, "/api/glossary-meta", new { name = "Tanks", isActual = true })).Body["id"];
        var url = $"/api/glossary/by-meta/{stations}";

        var (status, created) = await SendAsync(client, Post, url, new { isActual = true, attributes = new { code = "S1", capacity = 10 } });
        Assert.Equal(200, status);
        var id = (int)created["id"];
        // The import answers one record per item sent.
        Assert.Equal(2, (await SendAsync(client, Post, url + "/import", new[] { new { isActual = true, attributes = new { code = "S2" } }, new { isActual = false, attributes = new { code = "S3" } } })).Body.Count());
        // An entry under another meta must not show up in this meta's list below.
        await SendAsync(client, Post, $"/api/glossary/by-meta/{tanks}", new { isActual = true, attributes = new { code = "T1" } });
        // The list keeps creation order and includes the non-actual "S3", so it is not filtered by
        // isActual.
        Assert.Equal(new[] { "S1", "S2", "S3" }, (await SendAsync(client, Get, url)).Body.Select(u => (string)u["attributes"]["code"]));
        Assert.Equal(JObject.FromObject(new { code = "S1", capacity = 10 }).ToString(), (await SendAsync(client, Get, $"{url}/{id}")).Body["attributes"].ToString());

        Assert.Equal(200, (await SendAsync(client, Put, $"{url}/{id}", new { isActual = true, attributes = new { code = "S1a" } })).Status);
        // An update replaces the attributes object whole: "capacity" is gone after sending only
        // "code".
        Assert.Equal(JObject.FromObject(new { code = "S1a" }).ToString(), (await SendAsync(client, Get, $"{url}/{id}")).Body["attributes"].ToString());
        Assert.Equal(200, (await SendAsync(client, Delete, $"{url}/{id}")).Status);
        Assert.Equal(new[] { "S2", "S3" }, (await SendAsync(client, Get, url)).Body.Select(u => (string)u["attributes"]["code"]));

        // Events for meta-defined entries show only the entry id.
        foreach (var action in new[] { EventAction.AddGlossaryByMeta, EventAction.UpdateGlossaryByMeta, EventAction.DeleteGlossaryByMeta })
        {
            Assert.Equal($"<b>{id}</b>", (string)(await _f.EventAsync(u => (int)u["action"] == (int)action && (int?)u["entityId"] == id))["formatPayload"]);
        }
    }

    /// <summary>
    /// Partners, their contracts and fuel limits, including the role needed to delete a contract
    /// and the event texts for each change.
    /// </summary>
    [Fact]
    public async Task PartnerContractsAndLimitsChangeWithEvents()
    {
        var client = _f.Operator;
        // The fuel type's name appears in the limit event texts checked at the end.
        var fuel = (int)(await SendAsync(client, Post, "/api/fueltype", new { name = "Diesel", isActual = true, config = new { } })).Body["id"];
        Assert.Equal(400, (await SendAsync(client, Post, "/api/partner", new { name = "" })).Status);
        var partner = (int)(await SendAsync(client, Post, "/api/partner", new { name = "Northwind", description = "d" })).Body["id"];
        Assert.Contains(partner, (await SendAsync(client, Get, "/api/partner")).Body.Select(u => (int)u["id"]));
        // The partner update answers the updated partner.
        Assert.Equal("Northwind-2", (string)(await SendAsync(client, Put, $"/api/partner/{partner}", new { name = "Northwind-2" })).Body["name"]);

        // Adding a contract answers the whole partner, so the new contract and its single limit
        // are read from the "contracts" array.
        var (_, withContract) = await SendAsync(client, Post, $"/api/partner/{partner}/contract", new { number = "K-1", date = "2025-01-01", limits = new[] { new { fuelTypeId = fuel, totalVolume = 100, active = true } } });
        var contract = withContract["contracts"].Single();
        Assert.Equal("K-1", (string)contract["number"]);
        var limit = (int)contract["limits"].Single()["id"];
        // A negative totalVolume is refused with 400.
        Assert.Equal(400, (await SendAsync(client, Post, $"/api/partner/{partner}/contract", new { number = "K-2", limits = new[] { new { fuelTypeId = fuel, totalVolume = -1 } } })).Status);

        var (_, updated) = await SendAsync(client, Put, $"/api/contract/{contract["id"]}", new { number = "K-1a", date = "2025-02-01", limits = new[] { new { fuelTypeId = fuel, totalVolume = 50, active = true } } });
        // A limit sent without an id is added and the existing one is kept, so the volumes are 50
        // and 100 after sorting.
        Assert.Equal(new[] { 50.0, 100.0 }, updated["limits"].Select(u => (double)u["totalVolume"]).Order());
        // The volume query adds to the limit rather than replacing it: 100 + 25 gives 125.
        Assert.Equal(125.0, (double)(await SendAsync(client, Put, $"/api/limit/{limit}?volume=25")).Body["totalVolume"]);
        // A zero increase is refused with 400.
        Assert.Equal(400, (await SendAsync(client, Put, $"/api/limit/{limit}?volume=0")).Status);
        Assert.False((bool)(await SendAsync(client, Put, $"/api/limit/{limit}/state?state=false")).Body["active"]);
        Assert.Equal(200, (await SendAsync(client, Delete, $"/api/limit/{limit}")).Status);
        // Deleting the 100-volume limit leaves only the 50-volume one added by the update.
        Assert.Equal(new[] { 50.0 }, (await SendAsync(client, Get, $"/api/partner/{partner}")).Body["contracts"].Single()["limits"].Select(u => (double)u["totalVolume"]));

        // The operator may not delete a contract and gets 403, while the storekeeper may.
        Assert.Equal(403, (await SendAsync(client, Delete, $"/api/contract/{contract["id"]}")).Status);
        Assert.Equal(200, (await SendAsync(_f.Storekeeper, Delete, $"/api/contract/{contract["id"]}")).Status);
        Assert.Empty((await SendAsync(client, Get, $"/api/partner/{partner}")).Body["contracts"]);
        Assert.Equal(200, (await SendAsync(client, Delete, $"/api/partner/{partner}")).Status);
        Assert.DoesNotContain(partner, (await SendAsync(client, Get, "/api/partner")).Body.Select(u => (int)u["id"]));

        // These events are matched by text alone, without an entity id. The contract name shown is
        // the one current at that time, "K-1a", and limit events also name the fuel type.
        foreach (var (action, text) in new[]
        {
            (EventAction.AddPartner, "Партнер: <b>Northwind</b>"), (EventAction.UpdatePartner, "Партнер: <b>Northwind-2</b>"), (EventAction.DeletePartner, "Партнер: <b>Northwind-2</b>"),
            (EventAction.AddContract, "Договор: <b>K-1</b>"), (EventAction.UpdateContract, "Договор: <b>K-1a</b>"), (EventAction.DeleteContract, "Договор: <b>K-1a</b>"),
            (EventAction.IncreaseLimitVolume, "Договор: <b>K-1a</b>. Тип топлива: <b>Diesel</b>"), (EventAction.UpdateLimitState, "Договор: <b>K-1a</b>. Тип топлива: <b>Diesel</b>"),
            (EventAction.DeleteLimit, "Договор: <b>K-1a</b>. Тип топлива: <b>Diesel</b>")
        })
        {
            // The extra argument 20 is passed through to the fixture's EventAsync.
            Assert.NotNull(await _f.EventAsync(u => (int)u["action"] == (int)action && (string)u["formatPayload"] == text, 20));
        }
    }

    /// <summary>
    /// Controller units need an administrator to change and an attached entity to start, and a
    /// running unit refuses changes until it is stopped.
    /// </summary>
    [Fact]
    public async Task UnitStartsAndStopsAndRefusesChangesWhileRunning()
    {
        var admin = _f.Administrator;
        // Connection settings, serialized to a string, that point at a loopback port nothing
        // listens on.
        var config = JObject.FromObject(new
        {
            Setting = new { Data = new { Common = new { ConnectionType = 0, ModbusId = 1, ReadTimeout = 300, WriteTimeout = 300, MaxPacketReadSize = 100, IpAddress = "127.0.0.1", Port = UnusedPort() } } },
            Meta = new { MappingTable = new { } }
        }).ToString();
        // Anonymous object reused by the with expressions and the refused update below.
        var unit = new { name = "Unit-1", pollingRate = 200, config };
        // Creating a unit needs the administrator role, so the operator gets 403.
        Assert.Equal(403, (await SendAsync(_f.Operator, Post, "/api/unit", unit)).Status);
        Assert.Equal(400, (await SendAsync(admin, Post, "/api/unit", new { name = "", pollingRate = 200 })).Status);
        var id = (int)(await SendAsync(admin, Post, "/api/unit", unit)).Body["id"];
        // A unit with no entity cannot be activated, and the problem title is
        // UnitNotConfigureException.
        Assert.Equal("UnitNotConfigureException", (string)(await SendAsync(admin, Put, $"/api/unit/{id}/state?state=ACTIVE")).Body["title"]);

        var meta = JObject.FromObject(new
        {
            MappingTable = new { Control = new { Offset = 0, Size = 10 }, Info = new { Offset = 100, Size = 43 }, AdditionalInfo = new { Offset = 150, Size = 36 }, OperationInfo = new { Offset = 200, Size = 40 }, SourceControlInfo = new { Offset = 250, Size = 4 } },
            Attributes = new { }, Algorithms = new object[0], ErrorCodes = new { }
        }).ToString();
        // The entity whose meta supplies the mapping table that activation needs.
        var asn = new { name = "ASN-1", setting = "{}", meta };
        Assert.Equal(200, (await SendAsync(admin, Post, $"/api/unit/{id}/asn", asn)).Status);
        Assert.Contains("ASN-1", (await SendAsync(_f.Operator, Get, "/api/unit")).Body.Single(u => (int)u["id"] == id)["entities"].Select(u => (string)u["name"]));
        // The with expression copies the anonymous object with only the name changed, and the
        // update answers the stored unit.
        Assert.Equal("Unit-1a", (string)(await SendAsync(admin, Put, $"/api/unit/{id}", unit with { name = "Unit-1a" })).Body["name"]);
        Assert.Equal("Unit-1a", (string)(await SendAsync(_f.Operator, Get, $"/api/unit/{id}")).Body["name"]);

        // The finally block always deactivates the unit, so a failed assertion does not leave it
        // running for later tests.
        try
        {
            Assert.Equal(200, (await SendAsync(_f.Operator, Put, $"/api/unit/{id}/state?state=ACTIVE")).Status);
            // Nothing answers on the unit's port, so the running unit pauses.
            var until = DateTime.Now.AddSeconds(10);
            // Polls every 200 ms for up to 10 seconds until the status endpoint answers the Pause
            // value; the assertion after the loop fails if it never does.
            while ((int?)(await SendAsync(_f.Operator, Get, $"/api/unit/{id}/status")).Body != (int)StateUnit.Pause && DateTime.Now < until)
            {
                await Task.Delay(200);
            }
            Assert.Equal((int)StateUnit.Pause, (int)(await SendAsync(_f.Operator, Get, $"/api/unit/{id}/status")).Body);
            // A paused unit accepts resume-execution.
            Assert.Equal(200, (await SendAsync(_f.Operator, Post, $"/api/unit/{id}/resume-execution")).Status);

            // While the unit runs, delete, update and adding an entity are each refused with 412
            // and the title UnitNotStoppedException.
            foreach (var (method, url, body) in new (HttpMethod, string, object)[] { (Delete, $"/api/unit/{id}", null), (Put, $"/api/unit/{id}", unit), (Post, $"/api/unit/{id}/asn", asn) })
            {
                var (status, error) = await SendAsync(admin, method, url, body);
                Assert.Equal(412, status);
                Assert.Equal("UnitNotStoppedException", (string)error["title"]);
            }
        }
        finally
        {
            Assert.Equal(200, (await SendAsync(_f.Operator, Put, $"/api/unit/{id}/state?state=DEACTIVE")).Status);
        }
        // A stopped unit has no runtime status, so the status endpoint answers 404.
        Assert.Equal(404, (await SendAsync(_f.Operator, Get, $"/api/unit/{id}/status")).Status);
        // Resuming a stopped unit is refused with the title UnitStoppedException.
        Assert.Equal("UnitStoppedException", (string)(await SendAsync(_f.Operator, Post, $"/api/unit/{id}/resume-execution")).Body["title"]);
        // A plain delete is refused for linked data, while force=true deletes the unit and answers
        // 204.
        Assert.Equal("ExistLinkedDataException", (string)(await SendAsync(admin, Delete, $"/api/unit/{id}")).Body["title"]);
        Assert.Equal(204, (await SendAsync(admin, Delete, $"/api/unit/{id}?force=true")).Status);
        Assert.Equal(404, (await SendAsync(_f.Operator, Get, $"/api/unit/{id}")).Status);

        // Both state changes log UpdateUnitState and are told apart only by the state named in the
        // text.
        foreach (var (action, text) in new[]
        {
            (EventAction.AddUnit, "Контроллер: <b>Unit-1</b>"), (EventAction.UpdateUnit, "Контроллер: <b>Unit-1a</b>"),
            (EventAction.UpdateUnitState, "Контроллер: <b>Unit-1a</b>. Состояние: <b>ACTIVE</b>"), (EventAction.UpdateUnitState, "Контроллер: <b>Unit-1a</b>. Состояние: <b>DEACTIVE</b>"),
            (EventAction.DeleteUnit, "Контроллер: <b>Unit-1a</b>")
        })
        {
            Assert.NotNull(await _f.EventAsync(u => (int)u["action"] == (int)action && (int?)u["entityId"] == id && (string)u["formatPayload"] == text));
        }
    }

    /// <summary>
    /// Binding to port 0 lets the system choose a free loopback port. The port is read from the
    /// bound endpoint, and the listener is stopped so the unit later finds nothing listening there.
    /// </summary>
    private static int UnusedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Every value the expected JSON names is in the actual JSON (arrays item by item).
    /// </summary>
    private static void AssertContains(JToken expected, JToken actual)
    {
        // Recursive loose match. For objects only the expected properties are checked and extra
        // actual ones are ignored; for arrays the lengths must match and items are compared in
        // order; for anything else JToken.DeepEquals decides. For example, {a:1} matches
        // {a:1,id:5}, but [1,2] does not match [2,1].
        switch (expected)
        {
            case JObject item:
                foreach (var property in item.Properties())
                {
                    AssertContains(property.Value, actual[property.Name]);
                }
                break;
            case JArray items:
                Assert.Equal(items.Count, actual.Count());
                for (var i = 0; i < items.Count; i++)
                {
                    AssertContains(items[i], actual[i]);
                }
                break;
            default:
                Assert.True(JToken.DeepEquals(expected, actual), $"{expected} != {actual}");
                break;
        }
    }

    /// <summary>
    /// A contract update that sends an existing limit by id alongside a new one keeps the old limit
    /// and adds only the new one.
    /// </summary>
    [Fact]
    public async Task ContractUpdateWithItsOwnLimitsKeepsThemAndAddsOnlyTheNewOnes()
    {
        var client = _f.Operator;
        var fuel = (int)(await SendAsync(client, Post, "/api/fueltype", new { name = "Kerosene", isActual = true, config = new { } })).Body["id"];
        var partner = (int)(await SendAsync(client, Post, "/api/partner", new { name = "Contoso" })).Body["id"];
        var contract = (await SendAsync(client, Post, $"/api/partner/{partner}/contract", new { number = "C-1", limits = new[] { new { fuelTypeId = fuel, totalVolume = 100, active = true } } })).Body["contracts"].Single();
        var limit = contract["limits"].Single();

        // Sends the existing limit with its id and a new limit without one.
        var (status, updated) = await SendAsync(client, Put, $"/api/contract/{contract["id"]}", new
        {
            number = "C-1a", limits = new object[] { new { id = (int)limit["id"], fuelTypeId = fuel, totalVolume = 100, active = true }, new { fuelTypeId = fuel, totalVolume = 50, active = true } }
        });
        Assert.Equal(200, status);
        // The result is two limits, 100 kept and 50 added, rather than the existing one being
        // duplicated.
        Assert.Equal(new[] { 50.0, 100.0 }, updated["limits"].Select(u => (double)u["totalVolume"]).Order());
        // Sending both limits back by id and fuel type only is accepted, and the count stays at 2.
        Assert.Equal(200, (await SendAsync(client, Put, $"/api/contract/{contract["id"]}", new { number = "C-1b", limits = updated["limits"].Select(u => new { id = (int)u["id"], fuelTypeId = fuel }) })).Status);
        Assert.Equal(2, (await SendAsync(client, Get, $"/api/partner/{partner}")).Body["contracts"].Single()["limits"].Count());
    }

    /// <summary>
    /// The JSON the meta and entry endpoints answer can be sent back unchanged, and a template id
    /// that does not exist is not found.
    /// </summary>
    [Fact]
    public async Task GlossaryMetaAndItsEntriesTakeBackTheJsonTheyAnsweredAndAMissingTemplateIsNotFound()
    {
        var client = _f.Operator;
        var attributes = JArray.FromObject(new[] { new { key = "code" } });
        var config = JObject.FromObject(new { view = "table" });
        var (_, meta) = await SendAsync(client, Post, "/api/glossary-meta", new { name = "Depots", isActual = true, attributes, config });
        var id = (int)meta["id"];
        // The meta exactly as the create answered it, id included, is accepted as an update body.
        Assert.Equal(200, (await SendAsync(client, Put, $"/api/glossary-meta/{id}", meta)).Status);
        var read = (await SendAsync(client, Get, $"/api/glossary-meta/{id}")).Body;
        // After that round trip, attributes and config read back equal to what was first sent.
        Assert.True(JToken.DeepEquals(attributes, read["attributes"]), read.ToString());
        Assert.True(JToken.DeepEquals(config, read["config"]), read.ToString());
        // Posting the answered JSON again yields a separate record whose config is still intact.
        var copy = (int)(await SendAsync(client, Post, "/api/glossary-meta", meta)).Body["id"];
        Assert.True(JToken.DeepEquals(config, (await SendAsync(client, Get, $"/api/glossary-meta/{copy}")).Body["config"]));

        var url = $"/api/glossary/by-meta/{id}";
        var (_, entry) = await SendAsync(client, Post, url, new { isActual = true, attributes = new { code = "D1" } });
        // An entry as answered, id included, is accepted back as its own update body.
        Assert.Equal(200, (await SendAsync(client, Put, $"{url}/{entry["id"]}", entry)).Status);
        Assert.Equal("D1", (string)(await SendAsync(client, Get, $"{url}/{entry["id"]}")).Body["attributes"]["code"]);

        Assert.Equal(404, (await SendAsync(client, Get, "/api/template-report/999999")).Status);
    }
}
