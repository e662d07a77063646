/*
 * Tests the start with an empty content root, so no connection is saved. An in-process host
 * answers 512 to every /api path and passes other paths on. Run as its own process, the program
 * restarts on /api/service/restart and comes back still in that mode.
 */
using System.Net;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.App;

/// <summary>
/// The start: configuration mode while no database is configured, and the restart.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task WithoutDatabaseEveryApiCallAnswers512AndOtherPathsPassOn()
    {
        using var contentRoot = new TestContentRoot();
        await using var factory = new SakuraFactory(contentRoot.Path);
        var client = factory.CreateClient();

        Assert.Equal(512, (int)(await client.GetAsync("/api/app/version")).StatusCode);
        // Login needs no token and is still answered 512, so the rule covers every /api path.
        Assert.Equal(512, (int)(await client.PostAsync("/api/auth/login", SakuraFactory.Json(new { name = "a", password = "b" }))).StatusCode);
        // A path outside /api is not answered 512; it gets 404 because this content root serves no
        // index.html.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/index.html")).StatusCode);
    }

    [Fact]
    public async Task RestartAnswers200AndTheHostComesBack()
    {
        using var contentRoot = new TestContentRoot();
        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();

        // OK is answered before the restart.
        Assert.Equal(HttpStatusCode.OK, (await program.Client.PostAsync("/api/service/restart", null)).StatusCode);

        await program.WaitStartedAsync(2);
        // After the restart there is still no connection, so the answer is 512 again.
        Assert.Equal(512, (int)(await program.Client.GetAsync("/api/app/version")).StatusCode);
    }
}
