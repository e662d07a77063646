/*
 * Checks whether a PostgreSQL connection string is usable and whether a connection can actually be
 * opened with it. The instance methods read the current settings on every call; the static ones
 * take the string directly, so startup code can check before the host exists.
 */
using Microsoft.Extensions.Options;
using Npgsql;
using Sakura.Modules.App.Models.Settings;

namespace Sakura.Modules.App.Managers;

/// <summary>
/// Tells whether the service has a database to run on: a connection string in the settings,
/// and a database that answers to it.
/// </summary>
public class AppManager
{
    private readonly IOptionsMonitor<AppSettings> _options;

    public AppManager(IWebHostEnvironment environment, IOptionsMonitor<AppSettings> options)
    {
        _options = options;
        PathToContentRoot = environment.ContentRootPath;
    }

    public string PathToContentRoot { get; }

    public bool IsConfigCorrect() => IsConfigCorrect(_options.CurrentValue.Connection);

    public bool IsDatabaseConnectionCorrect() => IsDatabaseConnectionCorrect(_options.CurrentValue.Connection);

    public static bool IsConfigCorrect(string connection)
    {
        try
        {
            // A blank string, one without a host, or one the Npgsql builder rejects with
            // ArgumentException counts as incorrect.
            return !string.IsNullOrWhiteSpace(connection) && new NpgsqlConnectionStringBuilder(connection).Host != null;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static bool IsDatabaseConnectionCorrect(string connection)
    {
        if (!IsConfigCorrect(connection))
        {
            return false;
        }

        try
        {
            using var npgsqlConnection = new NpgsqlConnection(connection);
            // Opens a real connection and disposes it at once; any exception, such as an
            // unreachable server or a refused login, gives false.
            npgsqlConnection.Open();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
