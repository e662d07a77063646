/*
 * Integration tests drive the user glossary over HTTP through clients made by the shared factory.
 * They cover create, read, update, password change and delete, who may call each endpoint, when a
 * delete is refused, and what happens to a removed or deactivated user's token. Every test logs in
 * its own users with a name prefix of its own, so records from one test never clash with another's
 * in the shared factory. The first test also reads the event repository from the factory's
 * services to see the events each change leaves behind.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Users;

/// <summary>
/// Opened shifts are held in a cache shared by every program in the test process: this class
/// runs alone, so no other test's start or shift meets the one it opens.
/// </summary>
[CollectionDefinition(nameof(UserGlossaryTests), DisableParallelization = true)]
public class UserGlossaryCollection;

/// <summary>
/// The user glossary, kept by administrators.
/// </summary>
[Collection(nameof(UserGlossaryTests))]
public class UserGlossaryTests : IClassFixture<NormalModeFixture>
{
    /// <summary>
    /// One factory, taken from the class fixture, serves every test in this class, so users made by
    /// one test persist for the rest.
    /// </summary>
    private readonly SakuraFactory _factory;

    public UserGlossaryTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    /// <summary>
    /// Builds a create or full-update body: a fixed password, one Operator role, and isActual
    /// defaulting to true, which the token test overrides to false.
    /// </summary>
    private static object NewUser(string name, bool isActual = true) =>
        new { name, password = "first1", lastName = "Last", roles = new[] { "Operator" }, isActual };

    /// <summary>
    /// Asserts success before reading the body, so a failed create fails on its status rather than
    /// on a missing "id".
    /// </summary>
    private static async Task<int> CreatedId(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync()).Value<int>("id");
    }

    /// <summary>
    /// Each change is written as its event (stored with the next batch, ten seconds on).
    /// </summary>
    [Fact]
    public async Task AdministratorKeepsTheUserGlossary()
    {
        var admin = await _factory.CreateUserClientAsync("crud-admin", "secret1", UserRole.Administrator);

        var id = await CreatedId(await admin.PostAsync("/api/user", SakuraFactory.Json(NewUser("crud-user"))));
        // Posting the same name again must give Conflict, so user names are unique.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("/api/user", SakuraFactory.Json(NewUser("crud-user")))).StatusCode);
        Assert.Contains(JArray.Parse(await admin.GetStringAsync("/api/user")), u => u.Value<int>("id") == id);

        // This full update sends no password; the password changes only through its own endpoint
        // below.
        var changed = await admin.PutAsync($"/api/user/{id}", SakuraFactory.Json(new { name = "crud-user", lastName = "Changed", roles = new[] { "Operator", "Witness" }, isActual = true }));
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        var user = JObject.Parse(await admin.GetStringAsync($"/api/user/{id}"));
        Assert.Equal("Changed", user.Value<string>("lastName"));
        Assert.Equal(["Operator", "Witness"], user["roles"].Values<string>());
        // The read model must not expose the password.
        Assert.Null(user["password"]);
        var otherId = await CreatedId(await admin.PostAsync("/api/user", SakuraFactory.Json(NewUser("crud-other"))));
        // Renaming a different user to a taken name is also a Conflict, not only creating one.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsync($"/api/user/{otherId}", SakuraFactory.Json(NewUser("crud-user")))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/user/{id}/password", SakuraFactory.Json(new { password = "second2" }))).StatusCode);
        // A fresh anonymous client proves the new password works for login.
        Assert.Equal(HttpStatusCode.OK, (await _factory.CreateClient().PostAsync("/api/auth/login", SakuraFactory.Json(new { name = "crud-user", password = "second2" }))).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/user/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/user/{id}")).StatusCode);
        // A second delete of the same id gives NotFound, not NoContent.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/user/{id}")).StatusCode);

        // Events are written in batches, so the check polls every 500 ms for up to 20 seconds.
        // Except only requires each expected action to be present: order and extra events don't
        // matter. The loop always runs at least once, and the final assert reports any actions
        // still missing.
        var expected = new[] { EventAction.AddUser, EventAction.UpdateUser, EventAction.UpdateUserPassword, EventAction.DeleteUser };
        var until = DateTime.Now.AddSeconds(20);
        List<EventAction> stored;
        do
        {
            await Task.Delay(500);
            // Each poll resolves the repository in its own scope, which is disposed at the end of
            // that iteration.
            using var scope = _factory.Services.CreateScope();
            stored = (await scope.ServiceProvider.GetRequiredService<IEventRepository>().GetAsync(u => u.EntityId == id))
                .Select(u => u.Action).ToList();
        } while (expected.Except(stored).Any() && DateTime.Now < until);
        Assert.Empty(expected.Except(stored));
    }

    [Fact]
    public async Task OnlyAnAdministratorChangesUsers()
    {
        var admin = await _factory.CreateUserClientAsync("rights-admin", "secret1", UserRole.Administrator);
        // The operator holds every non-administrator role, showing that none of them grants
        // changes.
        var operatorClient = await _factory.CreateUserClientAsync("rights-operator", "secret1", UserRole.Operator, UserRole.Storekeeper, UserRole.Witness);
        var id = await CreatedId(await admin.PostAsync("/api/user", SakuraFactory.Json(NewUser("rights-user"))));

        // Reads are open to any signed-in user; only the writes below are refused.
        Assert.Equal(HttpStatusCode.OK, (await operatorClient.GetAsync("/api/user")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await operatorClient.GetAsync($"/api/user/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsync("/api/user", SakuraFactory.Json(NewUser("rights-other")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PutAsync($"/api/user/{id}", SakuraFactory.Json(NewUser("rights-user")))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PutAsync($"/api/user/{id}/password", SakuraFactory.Json(new { password = "second2" }))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.DeleteAsync($"/api/user/{id}")).StatusCode);
        // With no token at all the answer is Unauthorized rather than Forbidden.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/api/user")).StatusCode);
    }

    [Fact]
    public async Task DeleteIsRefusedForOneselfAndForAUserWithAnOpenShift()
    {
        var admin = await _factory.CreateUserClientAsync("delete-admin", "secret1", UserRole.Administrator);
        var adminId = JObject.Parse(await admin.GetStringAsync("/api/auth/current")).Value<int>("id");
        // An administrator may not delete itself; the API answers NotAcceptable.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await admin.DeleteAsync($"/api/user/{adminId}")).StatusCode);

        var operatorClient = await _factory.CreateUserClientAsync("delete-operator", "secret1", UserRole.Operator);
        var operatorId = JObject.Parse(await operatorClient.GetStringAsync("/api/auth/current")).Value<int>("id");
        // A null body is enough to open a shift for the calling operator.
        Assert.Equal(HttpStatusCode.OK, (await operatorClient.PostAsync("/api/operator-shift", null)).StatusCode);
        // The finally block closes the shift even if an assert fails, so no open shift is left for
        // later tests.
        try
        {
            var refused = await admin.DeleteAsync($"/api/user/{operatorId}");
            // 412 is compared as an int; the problem body's title carries the exception's name.
            Assert.Equal(412, (int)refused.StatusCode);
            Assert.Equal("ShiftAlreadyOpenException", JObject.Parse(await refused.Content.ReadAsStringAsync()).Value<string>("title"));
        }
        finally
        {
            Assert.Equal(HttpStatusCode.OK, (await operatorClient.PostAsync("/api/operator-shift/close", null)).StatusCode);
        }
        // Once the shift is closed, the same delete succeeds.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/user/{operatorId}")).StatusCode);
    }

    [Fact]
    public async Task ADeletedOrInactiveUserGetsNoTokenAndItsTokenGets401()
    {
        var admin = await _factory.CreateUserClientAsync("token-admin", "secret1", UserRole.Administrator);
        var deleted = await _factory.CreateUserClientAsync("token-deleted", "secret1", UserRole.Operator);
        var inactive = await _factory.CreateUserClientAsync("token-inactive", "secret1", UserRole.Operator);
        var deletedId = JObject.Parse(await deleted.GetStringAsync("/api/auth/current")).Value<int>("id");
        var inactiveId = JObject.Parse(await inactive.GetStringAsync("/api/auth/current")).Value<int>("id");

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/user/{deletedId}")).StatusCode);
        // The inactive user is made through a full update with isActual set to false.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/user/{inactiveId}", SakuraFactory.Json(NewUser("token-inactive", isActual: false)))).StatusCode);

        // Tokens issued before the delete or the deactivation are rejected from then on.
        Assert.Equal(HttpStatusCode.Unauthorized, (await deleted.GetAsync("/api/auth/current")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await inactive.GetAsync("/api/user")).StatusCode);
        foreach (var name in new[] { "token-deleted", "token-inactive" })
        {
            // A login by either name gives NotFound, even with the right password.
            Assert.Equal(HttpStatusCode.NotFound, (await _factory.CreateClient().PostAsync("/api/auth/login", SakuraFactory.Json(new { name, password = "secret1" }))).StatusCode);
        }
        // The administrator's own token still works, so only the affected users lose access.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/auth/current")).StatusCode);
    }
}
