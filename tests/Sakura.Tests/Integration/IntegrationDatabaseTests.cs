/*
 * Tests the database integration against a PostgreSQL database created for each test with a random
 * name. InitializeAsync creates and seeds five tables, each with an updated_at timestamp, and
 * DisposeAsync drops the database. xUnit makes a new class instance per test, so each test gets
 * its own database. One test browses databases and tables through connection parameters sent in
 * the query string. The other registers an observer that forwards notifications to a local
 * NotificationListener and an integration mapping external columns to glossary fields, then runs
 * import passes directly and checks the glossaries and the messages.
 */
using System.Net;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Npgsql;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Integration.BackgroundServices;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Integration;

/// <summary>
/// A database integration against a second local PostgreSQL database made here: its catalog, and
/// the import the background service runs every minute (its pass is invoked directly).
/// </summary>
public class IntegrationDatabaseTests : IClassFixture<NormalModeFixture>, IAsyncLifetime
{
    private readonly NormalModeFixture _fixture;
    /// <summary>
    /// Format "N" has no dashes, so the prefix plus 12 hex characters forms a valid unquoted
    /// identifier for the unquoted CREATE and DROP DATABASE statements.
    /// </summary>
    private readonly string _external = "sakura_ext_" + Guid.NewGuid().ToString("N")[..12];

    public IntegrationDatabaseTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    public async Task InitializeAsync()
    {
        await ExecuteAsync(TestDatabase.Admin.ConnectionString, $"CREATE DATABASE {_external}");
        // The seed includes a car with a NULL brand, a bytea template content and a json attribute
        // array, so the import meets a refused row and non-text columns.
        await ExecuteAsync(ExternalConnection, """
            CREATE TABLE cars(id int PRIMARY KEY, brand text, number text, trailer text, updated_at timestamptz DEFAULT now());
            CREATE TABLE drivers(id int PRIMARY KEY, full_name text, card text, updated_at timestamptz DEFAULT now());
            CREATE TABLE fuel_types(id int PRIMARY KEY, title text, color text, updated_at timestamptz DEFAULT now());
            CREATE TABLE report_templates(id int PRIMARY KEY, title text, file_name text, content bytea, resource int, updated_at timestamptz DEFAULT now());
            CREATE TABLE document_types(id int PRIMARY KEY, title text, pattern text, attrs json, updated_at timestamptz DEFAULT now());
            INSERT INTO cars VALUES (1, 'Volvo', 'A111AA', 'T1'), (2, NULL, 'B222BB', NULL);
            INSERT INTO drivers VALUES (10, 'Ivanov', 'card-10');
            INSERT INTO fuel_types VALUES (20, 'Diesel', '#000000');
            INSERT INTO report_templates VALUES (30, 'Daily', 'daily.xlsx', '\x0102', 3);
            INSERT INTO document_types VALUES (40, 'Waybill', 'W-{n}', '[{"Key":"seal","Label":"Seal"}]');
            """);
    }

    public async Task DisposeAsync()
    {
        // Closing pooled connections before the drop, with FORCE also ending any other sessions
        // still open on the database.
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync(TestDatabase.Admin.ConnectionString, $"DROP DATABASE IF EXISTS {_external} WITH (FORCE)");
    }

    /// <summary>
    /// Same server and credentials as the admin connection, pointed at the external database.
    /// </summary>
    private string ExternalConnection => new NpgsqlConnectionStringBuilder(TestDatabase.Admin.ConnectionString) { Database = _external }.ConnectionString;

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Connection settings in the form the integration body takes; the query-string form below
    /// carries the same values.
    /// </summary>
    private object Connection(string database) => new
    {
        Type = 0, Server = "127.0.0.1", Port = TestDatabase.Admin.Port, Username = TestDatabase.Admin.Username,
        Password = TestDatabase.Admin.Password, Database = database
    };

    /// <summary>
    /// With a null database the Database parameter is left out, so the list endpoint connects
    /// without naming one.
    /// </summary>
    private string ConnectionQuery(string database) =>
        $"Type=0&Server=127.0.0.1&Port={TestDatabase.Admin.Port}&Username={TestDatabase.Admin.Username}&Password={TestDatabase.Admin.Password}" +
        (database == null ? "" : "&Database=" + database);

    /// <summary>
    /// One pass of the background import, as its loop runs it every minute.
    /// </summary>
    private Task ImportPassAsync()
    {
        // Finds the registered hosted service and invokes its non-public ProcessingSync through
        // reflection, returning that Task so a test can await exactly one pass. If the method were
        // not found, the null-forgiving operator would lead to a NullReferenceException.
        var service = _fixture.Factory.Services.GetServices<IHostedService>().OfType<IntegrationDatabaseBackgroundService>().Single();
        return (Task)typeof(IntegrationDatabaseBackgroundService)
            .GetMethod("ProcessingSync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, null);
    }

    [Fact]
    public async Task ListAndInfoShowTheDatabasesAndColumnsAConnectionReaches()
    {
        var operatorClient = await _fixture.Factory.CreateUserClientAsync("dboperator", "Secret12", UserRole.Operator);
        // Browsing external databases needs the administrator role, so the operator gets 403
        // Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.GetAsync("/api/integration/database/list?" + ConnectionQuery(null))).StatusCode);
        var user = await _fixture.Factory.CreateUserClientAsync("dbuser", "Secret12", UserRole.Administrator);

        var databases = JArray.Parse(await user.GetStringAsync("/api/integration/database/list?" + ConnectionQuery(null)));
        Assert.Contains(databases, u => (string)u == _external);

        var info = JArray.Parse(await user.GetStringAsync("/api/integration/database/info?" + ConnectionQuery(_external)));
        // Info lists tables by schema with their columns and column types, and the system schema
        // information_schema is left out.
        var cars = Assert.Single(info, u => (string)u["tableName"] == "cars");
        Assert.Equal("public", (string)cars["tableSchema"]);
        Assert.Contains(cars["columns"], u => (string)u["name"] == "updated_at" && (string)u["type"] == "timestamptz");
        Assert.DoesNotContain(info, u => (string)u["tableSchema"] == "information_schema");

        // Inserting "x" before the password makes it wrong, and the request must then fail.
        var wrongPassword = await user.GetAsync("/api/integration/database/list?" + ConnectionQuery(null).Replace("Password=", "Password=x"));
        Assert.False(wrongPassword.IsSuccessStatusCode);
    }

    [Fact]
    public async Task TheImportTakesTheMappedColumnsOfRowsNewerThanTheLastPass()
    {
        var admin = await _fixture.Factory.CreateUserClientAsync("dbadmin", "Secret12", UserRole.Administrator);
        // The observer's URLs point at the local listener, and the server fills ${message} with
        // each sync or error message, which the listener collects in Messages.
        using var listener = new NotificationListener();
        var observer = await IntegrationTests.CreateAsync(admin, 4, "observer", new
        {
            Type = 0,
            Groups = new[] { "SyncItemIntegration", "ErrorIntegration" }.Select(u => new { Event = u, HttpMethod = "GET", Url = listener.Url + "?m=${message}" })
        });

        // Builds one mapping group that syncs by the id primary key and the updated_at change
        // column, mapping glossary fields to external column names.
        var group = (string resource, string table, object mapping) => new
        {
            Resource = resource, SynchronizationType = 0, TableName = "public." + table, PrimaryColumn = "id", UpdatedColumn = "updated_at",
            ResourceColumnMapping = mapping
        };
        await IntegrationTests.CreateAsync(admin, 1, "ext import", new
        {
            Connection = Connection(_external),
            Groups = new[]
            {
                group("GlossaryCar", "cars", new { Brand = "brand", Number = "number", TrailerNumber = "trailer" }),
                group("GlossaryDriver", "drivers", new { Name = "full_name", AccessCardId = "card" }),
                group("GlossaryFuelType", "fuel_types", new { Name = "title", Color = "color" }),
                group("GlossaryReportTemplate", "report_templates", new { Name = "title", TemplateFilename = "file_name", TemplateContent = "content", Resource = "resource" }),
                group("GlossaryDocumentType", "document_types", new { Name = "title", PatternNumber = "pattern", Attributes = "attrs" }),
            }
        });

        // First pass: all seeded rows are taken.
        await ImportPassAsync();

        var cars = JArray.Parse(await admin.GetStringAsync("/api/car"));
        // externalId holds the external primary key as a string.
        var car = Assert.Single(cars, u => (string)u["externalId"] == "1");
        Assert.Equal(("Volvo", "A111AA", "T1"), ((string)car["brand"], (string)car["number"], (string)car["trailerNumber"]));
        // The car without a brand is refused; the others are taken all the same.
        Assert.DoesNotContain(cars, u => (string)u["externalId"] == "2");
        var driver = Assert.Single(JArray.Parse(await admin.GetStringAsync("/api/driver")), u => (string)u["externalId"] == "10");
        Assert.Equal(("Ivanov", "card-10"), ((string)driver["name"], (string)driver["accessCardId"]));
        Assert.Contains(JArray.Parse(await admin.GetStringAsync("/api/fueltype")), u => (string)u["name"] == "Diesel" && (string)u["color"] == "#000000");
        var template = Assert.Single(JArray.Parse(await admin.GetStringAsync("/api/template-report")), u => (string)u["name"] == "Daily");
        Assert.Equal("daily.xlsx", (string)template["templateFilename"]);
        var documentType = Assert.Single(JArray.Parse(await admin.GetStringAsync("/api/document-type")), u => (string)u["externalId"] == "40");
        // The "Key" in the json attrs column comes back as the document type attribute's "key".
        Assert.Equal(("Waybill", "W-{n}", "seal"), ((string)documentType["name"], (string)documentType["patternNumber"], (string)documentType["attributes"][0]["key"]));

        // Each imported item reports the external id and the new internal id.
        Assert.Contains($"<b>Database</b> (ext import). GlossaryCar. Идентификатор внешней системы: <b>1</b>. Внутренний идентификатор: <b>{car["id"]}</b>", listener.Messages);
        // The refused car's error message names the Brand field.
        Assert.Contains("<b>Database</b> (ext import). Brand", listener.Messages);

        // A change stamped after the last pass is taken; one stamped before it is not.
        await ExecuteAsync(ExternalConnection, """
            UPDATE cars SET brand = 'Scania', updated_at = now() WHERE id = 1;
            UPDATE drivers SET full_name = 'Petrov', updated_at = now() - interval '1 hour' WHERE id = 10;
            """);
        // Second pass after the updates, judged against the time of the first pass.
        await ImportPassAsync();

        cars = JArray.Parse(await admin.GetStringAsync("/api/car"));
        Assert.Equal("Scania", (string)Assert.Single(cars, u => (string)u["externalId"] == "1")["brand"]);
        // The driver keeps its old name because its updated_at was set an hour back, before the
        // first pass.
        Assert.Equal("Ivanov", (string)Assert.Single(JArray.Parse(await admin.GetStringAsync("/api/driver")), u => (string)u["externalId"] == "10")["name"]);

        // Removes the observer before the listener is disposed at the end of the method.
        await admin.DeleteAsync($"/api/integration/{observer["id"]}");
    }
}
