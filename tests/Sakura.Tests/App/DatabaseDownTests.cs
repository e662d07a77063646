/*
 * Tests configuration mode entered with a saved connection to a database that does not yet exist.
 * The first test runs the program as its own process and checks that ordinary calls are refused
 * with 514 while test-current-connection reports the state. It then restores the default dump from
 * outside the program and lets that same call bring the program back into normal mode. The second
 * test covers clear-connection-string: first on a host where only the connection is set, then on
 * one with an AuthSettings key, where the test signs tokens itself.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.App.Services;
using Sakura.Modules.Auth.Services;
using Sakura.Modules.Glossary.User.Models;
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

        // Test-connection is refused with 514 as well, although it answers normally when no
        // connection is saved at all.
        Assert.Equal(514, (int)(await program.Client.GetAsync("/api/app/version")).StatusCode);
        Assert.Equal(514, (int)(await program.Client.PostAsync("/api/db/test-connection", new StringContent(database.ConnectionString))).StatusCode);
        // The body is the plain text "False" while the database cannot be reached.
        Assert.Equal("False", await program.Client.GetStringAsync("/api/db/test-current-connection"));

        // The restore is done directly, outside the program, with the default.dump copied to the
        // test output folder.
        await new RestoreDumpService().RestoreDump(database.RestoreModel, Path.Combine(AppContext.BaseDirectory, "default.dump"));
        // Once the database answers, the same call returns "True", and the program restarts.
        Assert.Equal("True", await program.Client.GetStringAsync("/api/db/test-current-connection"));

        await program.WaitStartedAsync(2);
        Assert.Equal(HttpStatusCode.OK, (await program.Client.GetAsync("/api/app/version")).StatusCode);
    }

    [Fact]
    public async Task ClearConnectionStringForgetsTheSavedConnectionForAnAdministratorOnly()
    {
        await using var database = new TestDatabase();
        // This block's host and content root are disposed before the second part begins.
        using (var freshRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString))
        await using (var fresh = new SakuraFactory(freshRoot.Path))
        {
            var freshClient = fresh.CreateClient();
            // No Authorization header is set, yet the call succeeds with 204 on this host.
            Assert.Equal(HttpStatusCode.NoContent, (await freshClient.PostAsync("/api/db/clear-connection-string", null)).StatusCode);
            // With the connection forgotten, the host is in the no-database mode that answers 512.
            Assert.Equal(512, (int)(await freshClient.GetAsync("/api/app/version")).StatusCode);
        }

        // A random 32-byte key, base64-encoded, goes into both the host's settings and the local
        // AuthService, so tokens made here are accepted by the host.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        using var contentRoot = new TestContentRoot(u =>
        {
            u["Connection"] = database.ConnectionString;
            u["AuthSettings"]["Key"] = key;
        });
        await using var factory = new SakuraFactory(contentRoot.Path);
        var client = factory.CreateClient();
        // Only token generation is used from this AuthService; it is built with the same key as
        // the host.
        var tokens = new AuthService(null, null, Options.Create(new AppSettings { AuthSettings = new AuthSettings { Key = key } }));

        // With no token the call is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/db/clear-connection-string", null)).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GenerateTokenByUser(new UserModel { Id = 1, Roles = [UserRole.Operator] }));
        // An Operator token is refused too.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/db/clear-connection-string", null)).StatusCode);
        // The refused calls leave the saved connection unchanged.
        Assert.Equal(database.ConnectionString, (string)contentRoot.AppSettings["Connection"]);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.GenerateTokenByUser(new UserModel { Id = 1, Roles = [UserRole.Administrator] }));
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/db/clear-connection-string", null)).StatusCode);

        // Clearing stores a JSON null under Connection. The key stays, otherwise the indexer would
        // give no token to read Type from.
        Assert.Equal(JTokenType.Null, contentRoot.AppSettings["Connection"].Type);
        Assert.Equal(512, (int)(await client.GetAsync("/api/app/version")).StatusCode);
    }
}
