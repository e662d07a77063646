/*
 * Entry point that builds and runs the web host in a loop: RestartService sets a flag and stops
 * the running host, and Main then builds a fresh one from the current configuration. Build
 * registers the settings first and picks the mode by trying the connection. In the full mode it
 * wires the database context, JWT authentication, async initializers and all modules, and makes
 * sure a signing key exists before the middleware pipeline is set up.
 */
using System.Security.Cryptography;
using System.Text;
using AspNetCore.AsyncInitialization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Sakura.Core;
using Sakura.Core.Common;
using Sakura.Core.Factories;
using Sakura.Middleware;
using Sakura.Modules;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Managers;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.App.Services;
using Sakura.Modules.Auth.Services;
using Sakura.Modules.Ws.Middlewares;
using Sakura.Service;
using Sakura.Utils.Extensions;
using Sakura.Utils.Handlebars;

namespace Sakura;

/// <summary>
/// The service runs in one of two modes. With no usable database (no connection string, or one
/// that fails) only the database configuration API answers; otherwise the whole program runs.
/// A restart builds the host anew, so a changed connection takes effect.
/// </summary>
public class Program
{
    /// <summary>
    /// Volatile because RestartService may set it from another thread, such as the Task.Run in
    /// RestartServiceAfterSleep, while Main reads it once RunAsync returns.
    /// </summary>
    private static volatile bool _restart;
    /// <summary>
    /// Lifetime of the host now running; replaced on each pass of the loop.
    /// </summary>
    private static IHostApplicationLifetime _lifetime;

    public static async Task Main(string[] args)
    {
        // The code writes local DateTime and DateTimeOffset values into timestamp columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // Makes the legacy code page encodings available to Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        HandlebarsHelper.Setup();

        do
        {
            // Cleared before each build, so one restart request leads to exactly one rebuild.
            _restart = false;
            var app = Build(args);
            _lifetime = app.Lifetime;
            // Runs the registered async initializers before the host starts listening; in
            // configuration mode none are registered.
            await app.InitAsync();
            await app.RunAsync();
        } while (_restart);
    }

    public static void RestartService()
    {
        _restart = true;
        // Null-conditional, so a call before the first host exists only sets the flag.
        _lifetime?.StopApplication();
    }

    public static void RestartServiceAfterSleep(int ms)
    {
        Task.Run(async () =>
        {
            // Fire and forget: the caller returns at once, and e.g. 2000 stops the host about two
            // seconds later.
            await Task.Delay(ms);
            RestartService();
        });
    }

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var section = builder.Configuration.GetSection("AppSettings");
        // Read straight from configuration because the options system is not built yet; a missing
        // section gives null, which fails the connection check.
        var connection = section.Get<AppSettings>()?.Connection;

        builder.Services.ConfigureWritable<AppSettings>(section);
        // Transient, so injected AppSettings are the values current when the consumer is resolved.
        builder.Services.AddTransient(sp => sp.GetRequiredService<IOptionsMonitor<AppSettings>>().CurrentValue);
        builder.Services.AddSingleton<AppManager>();
        builder.Services.AddSingleton<IRestoreDumpService, RestoreDumpService>();

        // This opens a real connection, so a server unreachable at start leaves the service in
        // configuration mode until a restart.
        if (!AppManager.IsDatabaseConnectionCorrect(connection))
        {
            // No routing, controllers or authentication here: these three middlewares handle every
            // request in configuration mode.
            var configurationApp = builder.Build();
            configurationApp.UseMiddleware<ExceptionTransformMiddleware>();
            configurationApp.UseMiddleware<RestartMiddleware>();
            configurationApp.UseMiddleware<ConfigurationMiddleware>();
            return configurationApp;
        }

        // Queries are untracked by default, so entities read through the context are not tracked
        // and each repository write attaches them itself; dynamic JSON lets Npgsql map CLR types
        // to json columns such as IntegrationModel.Config.
        builder.Services.AddDbContext<ApplicationContext>(o => o
            .UseNpgsql(connection, n => n.ConfigureDataSource(d => d.EnableDynamicJson()))
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
            .ConfigureWarnings(w => w.Ignore(RelationalEventId.ForeignKeyPropertiesMappedToUnrelatedTables)));
        // One factory for the same connection string, shared by code that creates its own
        // contexts.
        builder.Services.AddSingleton(new RepositoryContextFactory(connection));
        builder.Services.AddMemoryCache();
        // Reference loops in returned entity graphs are skipped instead of failing serialization.
        builder.Services.AddControllers()
            .AddNewtonsoftJson(o => o.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore);

        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
        // The token parameters are set when the JWT options are first built, which happens after
        // Build, so they see the key ensured below.
        builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<IOptionsMonitor<AppSettings>>((o, settings) =>
            {
                // Claims keep the names they have in the token instead of being mapped to the long
                // claim type URIs.
                o.MapInboundClaims = false;
                o.TokenValidationParameters = AuthService.GetTokenValidationParameters(settings.CurrentValue.AuthSettings.Key);
            });
        builder.Services.AddAuthorization();

        // DatabaseInitializer is registered before the modules and DatabaseCleanerInitializer
        // after them, and the initializers run in registration order.
        builder.Services.AddAsyncInitializer<DatabaseInitializer>();
        builder.Services.AddSakuraService();
        builder.Services.AddSakuraDomainService();
        builder.Services.AddSakuraModules();
        builder.Services.AddAsyncInitializer<DatabaseCleanerInitializer>();

        var app = builder.Build();

        // The token signing key is made once and kept, so tokens stay valid across restarts.
        var options = app.Services.GetRequiredService<IWritableOptions<AppSettings>>();
        if (string.IsNullOrEmpty(options.Value.AuthSettings.Key))
        {
            // 32 random bytes, Base64-encoded into a 44-character string, are written back to the
            // settings.
            options.Update(u => u.AuthSettings.Key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        }

        // First in the pipeline, so it wraps every middleware after it.
        app.UseMiddleware<ExceptionTransformMiddleware>();
        app.UseWebSockets();
        app.UseMiddleware<WebSocketManagerMiddleware>();
        app.UseMiddleware<MetrologyCheckMiddleware>();
        app.UseRouting();
        app.UseAuthentication();
        // Comes after UseAuthentication, so it sees the user taken from the token.
        app.UseMiddleware<UserManagerMiddleware>();
        // Only an administrator restarts the running program; for anyone else there is no such path.
        app.UseWhen(u => u.User.IsInRole("Administrator"), u => u.UseMiddleware<RestartMiddleware>());
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }
}
