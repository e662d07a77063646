/*
 * Describes a database server connection and builds a connection string from it, currently only
 * for PostgreSQL.
 */
using Sakura.Modules.Integration.Enums;

namespace Sakura.Modules.Integration.Models;

public class IntegrationDatabaseConnectionModel
{
    public IntegrationDatabaseType Type { get; set; }
    public string Server { get; set; }
    public ushort? Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string? Options { get; set; }
    public string? Database { get; set; }
    
    public string ToString()
    {
        // For PostgreSQL, a missing Port becomes 5432 and a missing Database becomes postgres, and
        // Options is appended as written after the last semicolon. Any other Type yields null.
        return Type switch
        {
            IntegrationDatabaseType.PostgreSql => $"Server={Server};Port={Port ?? 5432};Username={Username};Password={Password};Database={Database ?? "postgres"};{Options}",
            _ => null
        };
    }
}
