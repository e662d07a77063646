/*
 * Starts the program as a separate process on a fresh database of its own and signs an
 * administrator in on the process's HTTP client. The administrator is created beforehand by an
 * in-process SakuraFactory on the same content root, and that factory is disposed before the
 * process starts. DisposeAsync stops the process, removes the content root and drops the database.
 */
using System.Net.Http.Headers;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Integration;

/// <summary>
/// The program as a process on a database of its own, with an administrator (made through the
/// program's classes before the start) signed in on its client.
/// </summary>
internal sealed class SignedInProgramProcess : IAsyncDisposable
{
    public TestDatabase Database { get; private init; }
    public TestContentRoot ContentRoot { get; private init; }
    public ProgramProcess Program { get; private init; }

    public HttpClient Client => Program.Client;

    public static async Task<SignedInProgramProcess> StartAsync()
    {
        var database = await TestDatabase.CreateAsync();
        // The content root's config sets Connection to the new database, so both the setup host
        // and the process use that database.
        var contentRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString);
        await using (var setup = new SakuraFactory(contentRoot.Path))
        {
            await setup.CreateUserClientAsync("process admin", "Secret12", UserRole.Administrator);
        }

        var result = new SignedInProgramProcess { Database = database, ContentRoot = contentRoot, Program = new ProgramProcess(contentRoot.Path) };
        await result.Program.WaitStartedAsync();
        var login = await result.Client.PostAsync("/api/auth/login", SakuraFactory.Json(new { name = "process admin", password = "Secret12" }));
        login.EnsureSuccessStatusCode();
        // The login answer's body is the token itself, set as the bearer for every later request.
        result.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await login.Content.ReadAsStringAsync());
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        Program.Dispose();
        ContentRoot.Dispose();
        await Database.DisposeAsync();
    }
}
