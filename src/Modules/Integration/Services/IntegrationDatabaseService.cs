/*
 * For each call, opens a short-lived system context on an external server, built from the
 * connection model's string form, and disposes it afterwards. One method lists the server's
 * database names; the other reads all column rows and groups them by schema and table into one
 * info model per table.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Factories;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Integration.Services;

/// <summary>
/// Reads the catalog of an external PostgreSQL server: its databases, and the tables and columns
/// of one database (system schemas left out).
/// </summary>
public class IntegrationDatabaseService : IIntegrationDatabaseService
{
    public async Task<List<string>> GetDatabaseListAsync(IntegrationDatabaseConnectionModel connection)
    {
        await using var db = new RepositoryContextFactory(connection.ToString()).CreateSystemDbContext();
        return await db.PgDatabases.Select(u => u.datname).ToListAsync();
    }

    public async Task<List<IntegrationDatabaseInfoModel>> GetDatabaseInfoAsync(IntegrationDatabaseConnectionModel connection)
    {
        await using var db = new RepositoryContextFactory(connection.ToString()).CreateSystemDbContext();
        // Columns are fetched untracked in one query and grouped in memory, so tables come out in
        // the order their first rows arrive.
        var columns = await db.PgColumns.AsNoTracking().ToListAsync();

        return columns
            .GroupBy(u => new { u.TableSchema, u.TableName })
            .Select(u => new IntegrationDatabaseInfoModel
            {
                TableSchema = u.Key.TableSchema,
                TableName = u.Key.TableName,
                Columns = u.Select(c => new IntegrationDatabaseColumnInfoModel { Name = c.ColumnName, Type = c.ColumnType }).ToList()
            })
            .ToList();
    }
}
