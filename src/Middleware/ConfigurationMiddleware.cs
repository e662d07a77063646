/*
 * Answers every API request itself and lets all other paths through; no /api request reaches the
 * next middleware. InvokeAsync picks a branch from AppManager's config check: with a correct
 * config only a connection test and a connection clear are served, otherwise the configure, test
 * and create routes are, and every other API path gets a fixed status (514 or 512) with an empty
 * body. The create route restores a dump and raises a flag that this one instance shares across
 * all requests; while it is set every API request is refused with 513. Failures are raised as
 * exceptions, and ExceptionTransformMiddleware maps the thrown types to statuses.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Core.Factories;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Managers;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Auth.Services;
using Sakura;

namespace Sakura.Middleware;

public class ConfigurationMiddleware
{
    private readonly RequestDelegate next;
    private readonly AppManager _appManager;
    private readonly IWritableOptions<AppSettings> appSettings;
    private readonly IRestoreDumpService restoreDumpService;

    /// <summary>
    /// Raised for the whole of a restore in CreateDatabase and lowered on every exit from it;
    /// InvokeAsync reads it before any route is matched.
    /// </summary>
    private bool IsProcessRestoreDatabase;

    public ConfigurationMiddleware(RequestDelegate next, AppManager appManager, IWritableOptions<AppSettings> appSettings, IRestoreDumpService restoreDumpService)
    {
        this.next = next;
        _appManager = appManager;
        this.appSettings = appSettings;
        this.restoreDumpService = restoreDumpService;
        IsProcessRestoreDatabase = false;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The prefix test uses the path as sent, so only requests starting with lowercase "/api/"
        // are handled here; the route names below are matched after lowercasing.
        if (!context.Request.Path.Value.StartsWith("/api/"))
        {
            await next.Invoke(context);
            return;
        }

        // Checked before any route, so even the connection routes are refused while a restore
        // runs.
        if (IsProcessRestoreDatabase)
        {
            context.Response.StatusCode = 513;
            await context.Response.WriteAsync(string.Empty);
            return;
        }

        string path = context.Request.Path.Value.ToLowerInvariant();

        // With a correct config only two routes are served; any other path falls through to 514
        // and the empty body written at the end.
        if (_appManager.IsConfigCorrect())
        {
            if (path == "/api/db/test-current-connection")
            {
                // The answer is "True" or "False" from bool.ToString; only a working connection
                // schedules a restart 1000 ms later.
                bool isConnected = _appManager.IsDatabaseConnectionCorrect();
                context.Response.StatusCode = 200;
                await context.Response.WriteAsync(isConnected.ToString());
                if (isConnected)
                {
                    Program.RestartServiceAfterSleep(1000);
                }
                return;
            }
            else if (path == "/api/db/clear-connection-string")
            {
                // Until a signing key is saved the program has never had users: the clear stays open.
                if (!string.IsNullOrEmpty(appSettings.Value.AuthSettings?.Key) && !IsAdministrator(context))
                {
                    throw new AccessDeniedException();
                }

                // Only the connection is cleared; the signing key stays saved, so a later clear
                // still needs an administrator.
                appSettings.Update(u => u.Connection = null);
                context.Response.StatusCode = 204;
                await context.Response.WriteAsync(string.Empty);
                return;
            }
            else
            {
                context.Response.StatusCode = 514;
            }
        }
        else
        {
            // Without a correct config the setup routes are open; any other API path gets 512.
            if (path == "/api/db/configure")
            {
                await UpdateConnectionString(context);
                await context.Response.WriteAsync(string.Empty);
                return;
            }
            else if (path == "/api/db/test-connection")
            {
                // The names go out as a JSON array, e.g. ["a","b"]; a failure in TestConnection
                // throws before this write.
                var databases = await TestConnection(context);
                await context.Response.WriteAsync(JsonConvert.SerializeObject(databases));
                return;
            }
            else if (path == "/api/db/create")
            {
                await CreateDatabase(context);
                await context.Response.WriteAsync(string.Empty);
                return;
            }
            else
            {
                context.Response.StatusCode = 512;
            }
        }

        // Reached only by the two fall-through branches, so it sends the empty body with 514 or
        // 512.
        await context.Response.WriteAsync(string.Empty);
    }

    /// <summary>
    /// With the database down no user can be read: an administrator is told by a bearer token
    /// signed with the saved key that holds the role.
    /// </summary>
    private bool IsAdministrator(HttpContext context)
    {
        var key = appSettings.Value.AuthSettings?.Key;
        var authorization = context.Request.Headers.Authorization.ToString();
        // No saved key, or no header with the exact, case-sensitive "Bearer " prefix, means no
        // administrator without any validation tried.
        if (string.IsNullOrEmpty(key) || !authorization.StartsWith("Bearer "))
        {
            return false;
        }

        try
        {
            // The token is the header after the seven-character prefix; any validation failure
            // throws and the catch turns it into false. MapInboundClaims = false leaves claim
            // names as written in the token instead of mapping them to long claim type URIs.
            return new JwtSecurityTokenHandler { MapInboundClaims = false }
                .ValidateToken(authorization["Bearer ".Length..], AuthService.GetTokenValidationParameters(key), out _)
                .IsInRole("Administrator");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the whole UTF-8 body as the new connection string, saves it and schedules a restart
    /// 1000 ms later; InvokeAsync writes the empty response after this returns.
    /// </summary>
    private async Task UpdateConnectionString(HttpContext context)
    {
        using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8))
        {
            var body = await reader.ReadToEndAsync();

            if (body != null)
            {
                appSettings.Update(v => v.SetDatabaseConnectionString(body));

                Program.RestartServiceAfterSleep(1000);
            }
        }
    }

    /// <summary>
    /// Reads a connection string from the body and lists the database names it can reach, without
    /// saving it. Any failure, from an unreadable string to a refused login, is rethrown as
    /// InvalidProgramException with the original message, which ExceptionTransformMiddleware sends
    /// back with status 500.
    /// </summary>
    private async Task<List<string>> TestConnection(HttpContext context)
    {
        using (StreamReader reader = new StreamReader(context.Request.Body, Encoding.UTF8))
        {
            var body = await reader.ReadToEndAsync() ?? throw new ArgumentException();

            var repositoryContextFactory = new RepositoryContextFactory(body);
            using (var db = repositoryContextFactory.CreateSystemDbContext())
            {
                try
                {
                    db.Database.OpenConnection();
                    var items = db.PgDatabases.Select(u => u.datname).ToList();
                    db.Database.CloseConnection();
                    return items;
                }
                catch (Exception e)
                {
                    throw new InvalidProgramException(e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Restores a dump into the database described by the "data" form field and switches the app to
    /// it. The uploaded part named "dump-file" is copied to a fresh temporary file, or the built-in
    /// resource is written there when no such part is sent; then the restore runs, the connection
    /// string is saved and a restart is scheduled. Other API requests get 513 from the flag raise
    /// until every exit lowers it.
    /// </summary>
    private async Task CreateDatabase(HttpContext context)
    {
        // A missing field casts to null and throws ArgumentException before the flag is raised.
        var data = (string)context.Request.Form["data"] ?? throw new ArgumentException("data");

        IsProcessRestoreDatabase = true;

        var dumpFile = context.Request.Form.Files.FirstOrDefault(u => u.Name == "dump-file");
        // A new GUID per call gives each restore its own file name in the temp directory.
        var dumpFilePath = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + ".dump";

        try
        {
            using (FileStream stream = new FileStream(dumpFilePath, FileMode.Create, FileAccess.Write))
            {
                if (dumpFile != null)
                {
                    dumpFile.CopyTo(stream);
                }
                else
                {
                    stream.Write(Properties.Resources._default);
                }
            }
        }
        catch (Exception ex)
        {
            // Lowered here because the finally below covers only the second try.
            IsProcessRestoreDatabase = false;
            throw new InvalidProgramException(ex.Message, ex);
        }

        try
        {
            var connection = JsonConvert.DeserializeObject<Core.Common.Models.ConnectionToRestoreDatabaseModel>(data);

            await restoreDumpService.RestoreDump(connection, dumpFilePath);

            // Options is appended unchanged after the last semicolon, e.g.
            // Server=h;Database=d;Username=u;Password=p; followed by its text.
            appSettings.Update(v => v.SetDatabaseConnectionString($"Server={connection.Server};Database={connection.ToDatabase};Username={connection.ToUsername};Password={connection.ToPassword};{connection.Options}"));

            Program.RestartServiceAfterSleep(1000);
        }
        catch (Exception ex)
        {
            throw new InvalidProgramException(ex.Message, ex);
        }
        finally
        {
            IsProcessRestoreDatabase = false;
        }
    }
}
