/*
 * Holds the parts of a database connection: server, database name, login credentials and extra
 * options.
 */
namespace Sakura.Core.Common.Models;

public class ConnectionDatabaseModel
{
    public string Server { get; set; }
    public string Database { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Options { get; set; }
}
