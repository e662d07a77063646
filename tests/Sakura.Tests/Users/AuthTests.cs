/*
 * Exercises login, the current-user endpoint, password changes and the anonymous user-name list
 * through HTTP clients made by SakuraFactory, on the shared NormalModeFixture database. Users come
 * either from CreateUserClientAsync, which gives a signed-in client, or from
 * CreateUserWithoutHistory, which writes the user through UserManagerService alone. ErrorTitle
 * reads refusals that are told apart by exception; it expects status 412 and the body's title.
 * Plain refusals are checked by status code. One test raises the password change frequency and
 * puts it back to 0 in a finally block.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Sakura.Core;
using Sakura.Core.Common;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Tests.Infrastructure;

namespace Sakura.Tests.Users;

/// <summary>
/// Login, the current user, password changes and the login screen's names, under the shipped
/// user settings (5 failed attempts, 15 minutes blocking, passwords of 6 or more, 3 versions kept).
/// </summary>
public class AuthTests : IClassFixture<NormalModeFixture>
{
    private readonly SakuraFactory _factory;

    public AuthTests(NormalModeFixture fixture)
    {
        _factory = fixture.Factory;
    }

    private Task<HttpResponseMessage> Login(HttpClient client, object body) =>
        client.PostAsync("/api/auth/login", SakuraFactory.Json(body));

    /// <summary>
    /// The user has no password history, so login refuses it as expired until it changes its
    /// password.
    /// </summary>
    private async Task<UserModel> CreateUserWithoutHistory(string name, string password)
    {
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<UserManagerService>()
            .CreateAsync(new UserModel { Name = name, Password = password, Roles = [UserRole.Operator], IsActual = true });
    }

    /// <summary>
    /// Asserts status 412, then reads the title of the JSON error body, which names the exception.
    /// </summary>
    private static async Task<string> ErrorTitle(HttpResponseMessage response)
    {
        Assert.Equal(412, (int)response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync()).Value<string>("title");
    }

    [Fact]
    public async Task LoginGivesATokenForTheRightPasswordOnly()
    {
        var signedIn = await _factory.CreateUserClientAsync("login-user", "secret1", UserRole.Operator);
        var client = _factory.CreateClient();

        var ok = await Login(client, new { name = "login-user", password = "secret1" });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        // A token of three dot-separated parts, the shape of a JSON Web Token.
        Assert.Equal(3, (await ok.Content.ReadAsStringAsync()).Split('.').Length);

        // A wrong password and an unknown name both give 404, so neither reveals which one was
        // wrong. A missing password or an empty body gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await Login(client, new { name = "login-user", password = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Login(client, new { name = "nobody", password = "secret1" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Login(client, new { name = "login-user" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/auth/login", new StringContent("", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
    }

    /// <summary>
    /// Failed logins are events, and EventManager stores its batch ten seconds after the batch's
    /// first event: failures count once they are stored. They count from the last successful
    /// login, and while the lock holds a right password is refused too.
    /// </summary>
    [Fact]
    public async Task LoginIsLockedOnceTheConfiguredFailedAttemptsSinceTheLastLoginAreStored()
    {
        await _factory.CreateUserClientAsync("locked-user", "secret1", UserRole.Operator);
        var client = _factory.CreateClient();
        async Task Fail(int times)
        {
            for (var i = 0; i < times; i++)
            {
                Assert.Equal(HttpStatusCode.NotFound, (await Login(client, new { name = "locked-user", password = "wrong" })).StatusCode);
            }
        }

        // Four failures, one under the limit of five, are followed by a good login that restarts
        // the count. Four more failures leave the count since that login at four.
        await Fail(4);
        Assert.Equal(HttpStatusCode.OK, (await Login(client, new { name = "locked-user", password = "secret1" })).StatusCode);
        await Fail(4);
        // The deadline gives EventManager's ten-second batch time to store all eight failures
        // before the fifth one after the login is added.
        var until = DateTime.Now.AddSeconds(20);
        while (await StoredFailures("locked-user") < 8 && DateTime.Now < until)
        {
            await Task.Delay(500);
        }
        // This is the fifth failure since the last successful login.
        await Fail(1);

        HttpResponseMessage response;
        // Retries until that failure is stored and the lock answers 412 instead of 404, for at
        // most twenty seconds more; each retry is one more failure.
        do
        {
            await Task.Delay(500);
            response = await Login(client, new { name = "locked-user", password = "wrong" });
        } while (response.StatusCode == HttpStatusCode.NotFound && DateTime.Now < until.AddSeconds(20));

        Assert.Equal("MaxFailedLoginAttemptsException", await ErrorTitle(response));
        // While the lock holds, even the right password gets the same refusal.
        Assert.Equal("MaxFailedLoginAttemptsException", await ErrorTitle(await Login(client, new { name = "locked-user", password = "secret1" })));
    }

    /// <summary>
    /// Counts the FailedLogin events whose user id belongs to a user with this name.
    /// </summary>
    private async Task<int> StoredFailures(string name)
    {
        using var scope = _factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationContext>();
        return await context.Events.CountAsync(e => e.Action == EventAction.FailedLogin && context.Users.Any(u => u.Id == e.UserId && u.Name == name));
    }

    [Fact]
    public async Task LoginRefusesAPasswordNeverChangedOrChangedTooLongAgo()
    {
        var client = _factory.CreateClient();
        await CreateUserWithoutHistory("fresh-user", "secret1");
        Assert.Equal("PasswordExpiredException", await ErrorTitle(await Login(client, new { name = "fresh-user", password = "secret1" })));

        await _factory.CreateUserClientAsync("old-user", "secret1", UserRole.Operator);
        using (var scope = _factory.Services.CreateScope())
        {
            // Backdates the user's password history by 40 days in plain SQL; the interpolated
            // string has no holes, so it is sent as written.
            await scope.ServiceProvider.GetRequiredService<ApplicationContext>().Database.ExecuteSqlAsync(
                $"UPDATE system.\"UserPasswordHistory\" SET \"Created\" = now() - interval '40 days' WHERE \"UserId\" = (SELECT \"Id\" FROM system.\"User\" WHERE \"Name\" = 'old-user')");
        }
        var options = _factory.Services.GetRequiredService<IWritableOptions<AppSettings>>();
        // With a change frequency of 30 days, a password from 40 days ago has expired. The finally
        // puts the setting back to 0 even if the assertion fails, and under 0 the same login
        // succeeds.
        options.Update(u => u.UserSettings.PasswordChangeFrequency = 30);
        try
        {
            Assert.Equal("PasswordExpiredException", await ErrorTitle(await Login(client, new { name = "old-user", password = "secret1" })));
        }
        finally
        {
            options.Update(u => u.UserSettings.PasswordChangeFrequency = 0);
        }
        Assert.Equal(HttpStatusCode.OK, (await Login(client, new { name = "old-user", password = "secret1" })).StatusCode);
    }

    [Fact]
    public async Task CurrentIsTheSignedInUserWithoutItsPassword()
    {
        var client = await _factory.CreateUserClientAsync("current-user", "secret1", UserRole.Operator, UserRole.Witness);

        var current = JObject.Parse(await client.GetStringAsync("/api/auth/current"));
        Assert.Equal("current-user", current.Value<string>("name"));
        // Roles come back as their names, in the order they were given.
        Assert.Equal(["Operator", "Witness"], current["roles"].Values<string>());
        Assert.Null(current["password"]);

        // Without a token the endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _factory.CreateClient().GetAsync("/api/auth/current")).StatusCode);
    }

    /// <summary>
    /// A new user must change its first password before it may log in.
    /// </summary>
    [Fact]
    public async Task ChangePasswordAnonymouslyLetsAFreshUserIn()
    {
        var client = _factory.CreateClient();
        await CreateUserWithoutHistory("anonymous-user", "first1");

        // A wrong current password gives 404, a missing new password gives 400, and a new password
        // under six characters gives EasyPasswordException.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("/api/auth/change-password",
            SakuraFactory.Json(new { username = "anonymous-user", password = "wrong1", newPassword = "second2" }))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync("/api/auth/change-password",
            SakuraFactory.Json(new { username = "anonymous-user", password = "first1" }))).StatusCode);
        Assert.Equal("EasyPasswordException", await ErrorTitle(await client.PutAsync("/api/auth/change-password",
            SakuraFactory.Json(new { username = "anonymous-user", password = "first1", newPassword = "abc" }))));

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("/api/auth/change-password",
            SakuraFactory.Json(new { username = "anonymous-user", password = "first1", newPassword = "second2" }))).StatusCode);
        // After the change the new password logs in and the first one is refused.
        Assert.Equal(HttpStatusCode.OK, (await Login(client, new { name = "anonymous-user", password = "second2" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Login(client, new { name = "anonymous-user", password = "first1" })).StatusCode);
    }

    /// <summary>
    /// Three versions are kept: the current password and the one before are refused, the one
    /// before those is free again.
    /// </summary>
    [Fact]
    public async Task ChangePasswordSignedInKeepsThePolicy()
    {
        var client = await _factory.CreateUserClientAsync("policy-user", "pass-1", UserRole.Operator);
        Task<HttpResponseMessage> Change(string newPassword) =>
            client.PutAsync("/api/auth/change-password", SakuraFactory.Json(new { newPassword }));

        // short has five characters, one under the minimum of six.
        Assert.Equal("EasyPasswordException", await ErrorTitle(await Change("short")));
        Assert.Equal("PasswordHasAlreadyBeenUsedException", await ErrorTitle(await Change("pass-1")));
        Assert.Equal(HttpStatusCode.OK, (await Change("pass-2")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Change("pass-3")).StatusCode);
        // After pass-2 and then pass-3, pass-3 is current: pass-2 is refused while pass-1 is
        // accepted again.
        Assert.Equal("PasswordHasAlreadyBeenUsedException", await ErrorTitle(await Change("pass-2")));
        Assert.Equal(HttpStatusCode.OK, (await Change("pass-1")).StatusCode);

        // The reused password is now the one that logs in.
        Assert.Equal(HttpStatusCode.OK, (await Login(_factory.CreateClient(), new { name = "policy-user", password = "pass-1" })).StatusCode);
    }

    [Fact]
    public async Task AllUserNamesListsTheActualUsersToAnyone()
    {
        await _factory.CreateUserClientAsync("names-b", "secret1", UserRole.Operator);
        await _factory.CreateUserClientAsync("names-a", "secret1", UserRole.Witness);
        using (var scope = _factory.Services.CreateScope())
        {
            // A user that is not actual, created straight through the service.
            await scope.ServiceProvider.GetRequiredService<UserManagerService>()
                .CreateAsync(new UserModel { Name = "names-c", Password = "secret1", Roles = [UserRole.Operator], IsActual = false });
        }

        // Fetched by an anonymous client. Other tests' users share the database, so only the
        // names- prefix is compared. names-c is left out, and names-a comes before names-b
        // although it was created after it.
        var names = JArray.Parse(await _factory.CreateClient().GetStringAsync("/api/user/all-user-name")).Values<string>().ToList();
        Assert.Equal(["names-a", "names-b"], names.Where(u => u.StartsWith("names-")));
    }
}
