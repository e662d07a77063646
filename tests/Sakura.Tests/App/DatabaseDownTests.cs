using System.Net;
using Newtonsoft.Json.Linq;
using Sakura.Modules.App.Services;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// Configuration mode with a saved connection whose database is down.
/// </summary>
public class DatabaseDownTests
{
    [Fact]
    public async Task WhileTheDatabaseIsDownEveryCallAnswers514AndTestCurrentConnectionRestartsOnceItIsUp()
    {
        await using var database = new TestDatabase();
        using var contentRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString);
        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();

        Assert.Equal(514, (int)(await program.Client.GetAsync("/api/app/version")).StatusCode);
        Assert.Equal(514, (int)(await program.Client.PostAsync("/api/db/test-connection", new StringContent(database.ConnectionString))).StatusCode);
        Assert.Equal("False", await program.Client.GetStringAsync("/api/db/test-current-connection"));

        await new RestoreDumpService().RestoreDump(database.RestoreModel, Path.Combine(AppContext.BaseDirectory, "default.dump"));
        Assert.Equal("True", await program.Client.GetStringAsync("/api/db/test-current-connection"));

        await program.WaitStartedAsync(2);
        Assert.Equal(HttpStatusCode.OK, (await program.Client.GetAsync("/api/app/version")).StatusCode);
    }

    [Fact]
    public async Task ClearConnectionStringForgetsTheSavedConnection()
    {
        await using var database = new TestDatabase();
        using var contentRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString);
        await using var factory = new SakuraFactory(contentRoot.Path);
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/db/clear-connection-string", null)).StatusCode);

        Assert.Equal(JTokenType.Null, contentRoot.AppSettings["Connection"].Type);
        Assert.Equal(512, (int)(await client.GetAsync("/api/app/version")).StatusCode);
    }
}
