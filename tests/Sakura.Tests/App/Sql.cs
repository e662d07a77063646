using Npgsql;

namespace Sakura.Tests.App;

/// <summary>
/// Plain SQL on a test database, to set up rows and look at what the program stored.
/// </summary>
internal static class Sql
{
    public static async Task<object> ScalarAsync(string connectionString, string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        }
        return await command.ExecuteScalarAsync();
    }

    public static async Task<long> CountAsync(string connectionString, string from, params object[] values) =>
        (long)await ScalarAsync(connectionString, "SELECT count(*) FROM " + from, values);
}
