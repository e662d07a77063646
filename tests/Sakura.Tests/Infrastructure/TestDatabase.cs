using Npgsql;
using Sakura.Core.Common.Models;
using Sakura.Modules.App.Services;

namespace Sakura.Tests.Infrastructure;

/// <summary>
/// A database of its own for a test class, made the way the program makes one: the default dump
/// restored by RestoreDumpService into a new role and database. Dropped at the end.
/// </summary>
public sealed class TestDatabase : IAsyncDisposable
{
    /// <summary>
    /// The administrator connection to the local PostgreSQL (SAKURA_TEST_PG overrides it).
    /// </summary>
    public static readonly NpgsqlConnectionStringBuilder Admin = new(Environment.GetEnvironmentVariable("SAKURA_TEST_PG")
        ?? "Server=127.0.0.1;Port=5432;Database=postgres;Username=postgres;Password=postgres");

    public string Name { get; } = "sakura_test_" + Guid.NewGuid().ToString("N")[..12];

    public string ConnectionString => $"Server={Admin.Host};Port={Admin.Port};Database={Name};Username={Name};Password={Name};";

    /// <summary>
    /// What /api/db/create takes to make this database.
    /// </summary>
    public ConnectionToRestoreDatabaseModel RestoreModel => new()
    {
        Server = Admin.Host, Database = Admin.Database, Username = Admin.Username, Password = Admin.Password,
        Options = $"Port={Admin.Port};", ToDatabase = Name, ToUsername = Name, ToPassword = Name
    };

    public static async Task<TestDatabase> CreateAsync()
    {
        var database = new TestDatabase();
        await new RestoreDumpService().RestoreDump(database.RestoreModel, Path.Combine(AppContext.BaseDirectory, "default.dump"));
        return database;
    }

    public async ValueTask DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(Admin.ConnectionString);
        await connection.OpenAsync();
        foreach (var sql in new[] { "SELECT format('DROP DATABASE IF EXISTS %I WITH (FORCE)', @name)", "SELECT format('DROP ROLE IF EXISTS %I', @name)" })
        {
            await using var format = new NpgsqlCommand(sql, connection);
            format.Parameters.AddWithValue("name", Name);
            await using var drop = new NpgsqlCommand((string)(await format.ExecuteScalarAsync())!, connection);
            await drop.ExecuteNonQueryAsync();
        }
    }
}
