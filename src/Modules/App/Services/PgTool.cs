/*
 * Runs a PostgreSQL client tool as a child process, with host, port, user and database taken from
 * the connection string and the caller's arguments after them.
 */
using System.Diagnostics;
using Npgsql;

namespace Sakura.Modules.App.Services;

/// <summary>
/// Runs pg_dump or pg_restore against the database of a connection string.
/// </summary>
public static class PgTool
{
    public static async Task Run(string tool, string connectionString, params string[] arguments)
    {
        var connection = new NpgsqlConnectionStringBuilder(connectionString);
        var start = new ProcessStartInfo(tool)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (var argument in new[] { "-h", connection.Host, "-p", connection.Port.ToString(), "-U", connection.Username, "-d", connection.Database }.Concat(arguments))
        {
            start.ArgumentList.Add(argument);
        }
        // The password goes through PGPASSWORD, which the PostgreSQL tools read, so it stays off
        // the command line.
        start.Environment["PGPASSWORD"] = connection.Password ?? string.Empty;

        using var process = Process.Start(start)!;
        // Standard error is read alongside standard output, so neither pipe fills and blocks the
        // child; the error text is used only on a non-zero exit code.
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{tool}: {await error}");
        }
    }
}
