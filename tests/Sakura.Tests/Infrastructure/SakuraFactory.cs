using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Tests.Infrastructure;

/// <summary>
/// The real Program, started on a content root of its own (and so on the database its settings
/// name), with an in-memory server.
/// </summary>
public class SakuraFactory : WebApplicationFactory<Program>
{
    private readonly string _contentRoot;

    public SakuraFactory(string contentRoot)
    {
        _contentRoot = contentRoot;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(_contentRoot);
    }

    /// <summary>
    /// Makes a user through the program's own user service (with a first password, as a changed
    /// password is what lets a user in) and signs in as it.
    /// </summary>
    public async Task<HttpClient> CreateUserClientAsync(string name, string password, params UserRole[] roles)
    {
        using (var scope = Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManagerService>();
            var user = await users.CreateAsync(new UserModel { Name = name, Password = password, Roles = roles, IsActual = true });
            await users.UpdatePasswordAsync(user.Id, password);
        }

        return await LoginAsync(name, password);
    }

    public async Task<HttpClient> LoginAsync(string name, string password)
    {
        var client = CreateClient();
        var response = await client.PostAsync("/api/auth/login", Json(new { name, password }));
        response.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await response.Content.ReadAsStringAsync());
        return client;
    }

    public static StringContent Json(object body) =>
        new(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
}
