/*
 * Checks backups two ways: a direct CreateBackup call on named tables, and the automatic backup of
 * a host started with a one-second period. The direct backup is checked twice: against its
 * system."DbDump" row and against pg_restore's listing of the archive. The first test uses the
 * class fixture's shared host. The second builds its own host on the same database, so the short
 * period never reaches the shared one.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.App.Interfaces;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// Backups: pg_dump archives of the program's database, recorded in system."DbDump".
/// </summary>
public class BackupTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture; it supplies the running host
    /// (Factory) and its database.
    /// </summary>
    private readonly NormalModeFixture _fixture;

    public BackupTests(NormalModeFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task ABackupOfTheNamedTablesIsMadeAndRecorded()
    {
        // The scope is disposed at the end of the test together with the services resolved from
        // it.
        using var scope = _fixture.Factory.Services.CreateScope();

        // Table names are passed schema-qualified and quoted as PostgreSQL identifiers; the
        // returned dump carries the Id, Path and Tables that were recorded.
        var dump = await scope.ServiceProvider.GetRequiredService<IBackupService>().CreateBackup(["system.\"Event\""]);

        // A count of exactly 1 over all three columns means one row was written, with the same
        // values the call returned.
        Assert.Equal(1, await Sql.CountAsync(_fixture.Database.ConnectionString, "system.\"DbDump\" WHERE \"Id\" = $1 AND \"Path\" = $2 AND \"Tables\" = $3", dump.Id, dump.Path, dump.Tables));
        // pg_restore -l prints the archive's table of contents without restoring anything.
        var list = Process.Start(new ProcessStartInfo("pg_restore", ["-l", dump.Path]) { RedirectStandardOutput = true })!;
        // Only TABLE DATA entries are kept, because the listing also holds schema entries; a
        // single one means only the named table's rows were dumped.
        var tables = (await list.StandardOutput.ReadToEndAsync()).Split('\n').Where(u => u.Contains("TABLE DATA")).ToList();
        Assert.Single(tables);
        Assert.Contains("system Event", tables[0]);
    }

    [Fact]
    public async Task TheAutomaticBackupIsMadeOnItsPeriod()
    {
        // Period "00:00:01" is a one-second TimeSpan written into this content root's settings
        // only.
        using var contentRoot = new TestContentRoot(u =>
        {
            u["Connection"] = _fixture.Database.ConnectionString;
            u["BackupSettings"]!["Period"] = "00:00:01";
        });
        await using var factory = new SakuraFactory(contentRoot.Path);
        // Creating a client is what starts the host and with it the backup timer; the client
        // itself is not used.
        factory.CreateClient().Dispose();

        // Two of them, one period apart, each a file in the content root's backups folder.
        var backups = Path.Combine(contentRoot.Path, "backups");
        var until = DateTime.Now.AddSeconds(20);
        // Polls every 200 ms for up to 20 seconds. The LIKE prefix counts only rows whose path
        // lies in this content root's backups folder, ignoring backups made by other hosts.
        while (await Sql.CountAsync(_fixture.Database.ConnectionString, "system.\"DbDump\" WHERE \"Path\" LIKE $1", backups + "%") < 2 && DateTime.Now < until)
        {
            await Task.Delay(200);
        }

        // The loop can end on timeout, so this is the assertion that fails then; more than two
        // files are allowed because the timer keeps running.
        Assert.InRange(Directory.GetFiles(backups).Length, 2, int.MaxValue);
    }
}
