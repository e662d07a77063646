/*
 * Tests configuration mode, where no connection is saved yet and the host serves the /api/db calls
 * that set up a database. Test-connection runs in an in-process host on an empty content root.
 * Configure and create save the connection and restart the program, so those tests run it as its
 * own process and wait for its second start. Databases come from TestDatabase: CreateAsync gives a
 * ready one, while a database that is only constructed is what the create call restores into. Each
 * test checks the outcome in the saved settings or directly in the database.
 */
using System.Net;
using Newtonsoft.Json;
using Npgsql;
using Sakura.Modules.App.Services;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// Configuration mode with no connection: the database setup calls.
/// </summary>
public class ConfigurationModeTests
{
    [Fact]
    public async Task TestConnectionListsTheDatabasesAndABadStringGives500WithTheMessage()
    {
        // No settings edits, so no Connection is saved and the host starts in configuration mode.
        using var contentRoot = new TestContentRoot();
        await using var factory = new SakuraFactory(contentRoot.Path);
        var client = factory.CreateClient();

        // The body is the raw connection string as text. The answer is a JSON array of database
        // names, which must include the admin connection's own database.
        var good = await client.PostAsync("/api/db/test-connection", new StringContent(TestDatabase.Admin.ConnectionString));
        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        Assert.Contains(TestDatabase.Admin.Database, JsonConvert.DeserializeObject<string[]>(await good.Content.ReadAsStringAsync()));

        // The wrong password is appended to an otherwise good string; the server's error text
        // comes back in the body of the 500.
        var bad = await client.PostAsync("/api/db/test-connection", new StringContent(TestDatabase.Admin.ConnectionString + "Password=wrong;"));
        Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
        Assert.Contains("password authentication failed", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ConfigureSavesTheConnectionAndRestartsIntoNormalMode()
    {
        await using var database = await TestDatabase.CreateAsync();
        using var contentRoot = new TestContentRoot();
        // The program restarts itself after configure, so it runs as a separate process;
        // WaitStartedAsync() waits for its first start.
        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();

        // OK is answered before the restart happens.
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PostAsync("/api/db/configure", new StringContent(database.ConnectionString))).StatusCode);

        // Waits for the second start, the one that follows the restart.
        await program.WaitStartedAsync(2);
        // The saved connection must be exactly the posted string.
        Assert.Equal(database.ConnectionString, (string)contentRoot.AppSettings["Connection"]);
        // The version call answers OK only in normal mode; without a connection it answers 512.
        Assert.Equal(HttpStatusCode.OK, (await program.Client.GetAsync("/api/app/version")).StatusCode);
    }

    [Fact]
    public async Task CreateRestoresTheDefaultDumpAndRestartsIntoNormalMode()
    {
        await using var database = new TestDatabase();
        using var contentRoot = new TestContentRoot();
        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();

        // Only the "data" part, the serialized RestoreModel, is sent. With no "dump-file" part,
        // the default dump is what gets restored.
        var form = new MultipartFormDataContent { { new StringContent(JsonConvert.SerializeObject(database.RestoreModel)), "data" } };
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PostAsync("/api/db/create", form)).StatusCode);

        await program.WaitStartedAsync(2);
        Assert.Equal(HttpStatusCode.OK, (await program.Client.GetAsync("/api/app/version")).StatusCode);
        // The admin user present in the new database shows the default dump was restored into it.
        Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "system.\"User\" WHERE \"Name\" = 'admin'"));
    }

    [Fact]
    public async Task CreateRestoresAnUploadedDumpFile()
    {
        // The uploaded dump: a database made from the default one, with a row of its own.
        await using var source = await TestDatabase.CreateAsync();
        // The row's name is looked for in the target afterwards. Finding it proves the uploaded
        // archive was restored, not the default one.
        await Sql.ScalarAsync(source.ConnectionString, "INSERT INTO glossary.\"FuelType\" (\"Name\", \"IsActual\", \"Created\") VALUES ('from the upload', true, now())");
        var dumpPath = Path.GetTempFileName();
        // -Fc writes pg_dump's custom archive format, which pg_restore reads; --no-owner leaves
        // out ownership commands.
        await PgTool.Run("pg_dump", source.ConnectionString, "-Fc", "--no-owner", "-f", dumpPath);

        await using var database = new TestDatabase();
        using var contentRoot = new TestContentRoot();
        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();

        // The upload goes in a second part named "dump-file", with a file name attached.
        var form = new MultipartFormDataContent
        {
            { new StringContent(JsonConvert.SerializeObject(database.RestoreModel)), "data" },
            { new ByteArrayContent(await File.ReadAllBytesAsync(dumpPath)), "dump-file", "upload.dump" }
        };
        // The bytes are already in memory, so the temporary file can go before the post.
        File.Delete(dumpPath);
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PostAsync("/api/db/create", form)).StatusCode);

        // Read straight from the database, with no wait for the restart: the restore has finished
        // when the create call answers.
        Assert.Equal(1, await Sql.CountAsync(database.ConnectionString, "glossary.\"FuelType\" WHERE \"Name\" = 'from the upload'"));
        // The saved connection must point at the database the dump was restored into.
        Assert.Equal(database.Name, new NpgsqlConnectionStringBuilder((string)contentRoot.AppSettings["Connection"]).Database);
    }
}
