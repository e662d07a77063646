/*
 * Checks that units follow the lifetime of their host. A unit activated in an in-process host
 * stops polling the device when that host is disposed. When the program then runs as a separate
 * process over the same database and content root, the unit starts again on its own and keeps
 * working across a restart request.
 */
using System.Net.Http.Headers;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Field;

/// <summary>
/// Active units start with the program, and stop when its host stops (at the end, and on an
/// in-process restart), so no worker of an old host keeps polling the device.
/// </summary>
public class RestartTests
{
    [Fact]
    public async Task ActiveUnitsStartWithTheHostAndStopWithIt()
    {
        using var device = new DeviceProcess();
        await using var database = await TestDatabase.CreateAsync();
        using var contentRoot = new TestContentRoot(u => u["Connection"] = database.ConnectionString);
        // init.json must be in the content root before the first host starts, since the host
        // imports it at start.
        await File.WriteAllTextAsync(Path.Combine(contentRoot.Path, "init.json"), FieldConfig.InitJson(device.Port));

        await using (var factory = new SakuraFactory(contentRoot.Path))
        {
            var client = await factory.CreateUserClientAsync("field", "Field-pass-1", UserRole.Administrator, UserRole.Operator);
            await FieldFixture.OkAsync(client.PutAsync("/api/unit/1/state?state=ACTIVE", null));
            await FieldFixture.PollingAsync(device, true);
        }
        // Disposing the factory at the end of the block is what must stop the worker.
        await FieldFixture.PollingAsync(device, false);

        using var program = new ProgramProcess(contentRoot.Path);
        await program.WaitStartedAsync();
        // No activation call comes first here: the unit's active state in the database is enough.
        await FieldFixture.PollingAsync(device, true);
        var login = await FieldFixture.OkAsync(program.Client.PostAsync("/api/auth/login", SakuraFactory.Json(new { name = "field", password = "Field-pass-1" })));
        program.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login);
        await FieldFixture.OkAsync(program.Client.PostAsync("/api/service/restart", null));
        await program.WaitStartedAsync(2);

        await FieldFixture.OkAsync(program.Client.PutAsync("/api/unit/1/state?state=DEACTIVE", null));
        await FieldFixture.PollingAsync(device, false);
    }
}
