using Npgsql;
using Sakura.Core.Common.Models;
using Sakura.Modules.App.Interfaces;

namespace Sakura.Modules.App.Services;

/// <summary>
/// Signs in with the given administrator connection, creates the target role (if it is not there
/// yet) and the target database owned by it, then restores the dump into it as that role.
/// </summary>
public class RestoreDumpService : IRestoreDumpService
{
    public async Task RestoreDump(ConnectionToRestoreDatabaseModel connectionDatabase, string pathToDump)
    {
        var admin = $"Server={connectionDatabase.Server};Database={connectionDatabase.Database};Username={connectionDatabase.Username};Password={connectionDatabase.Password};{connectionDatabase.Options}";

        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync();

            await using (var exists = new NpgsqlCommand("SELECT count(*) FROM pg_roles WHERE rolname = @name", connection))
            {
                exists.Parameters.AddWithValue("name", connectionDatabase.ToUsername);
                if ((long)(await exists.ExecuteScalarAsync())! == 0)
                {
                    await Execute(connection, "SELECT format('CREATE ROLE %I LOGIN PASSWORD %L', @name, @password)",
                        ("name", connectionDatabase.ToUsername), ("password", connectionDatabase.ToPassword));
                }
            }

            await Execute(connection, "SELECT format('CREATE DATABASE %I OWNER %I', @database, @name)",
                ("database", connectionDatabase.ToDatabase), ("name", connectionDatabase.ToUsername));
        }

        var target = $"Server={connectionDatabase.Server};Database={connectionDatabase.ToDatabase};Username={connectionDatabase.ToUsername};Password={connectionDatabase.ToPassword};{connectionDatabase.Options}";
        await PgTool.Run("pg_restore", target, "--no-owner", "--no-privileges", pathToDump);
    }

    /// <summary>
    /// Builds the statement from its values with format() in the server, then runs it: DDL takes
    /// no parameters itself.
    /// </summary>
    private static async Task Execute(NpgsqlConnection connection, string formatSql, params (string Name, string Value)[] values)
    {
        string sql;
        await using (var format = new NpgsqlCommand(formatSql, connection))
        {
            foreach (var (name, value) in values)
            {
                format.Parameters.AddWithValue(name, value);
            }
            sql = (string)(await format.ExecuteScalarAsync())!;
        }

        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
