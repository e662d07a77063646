
/*
 * Database connection settings extended with a target database name and credentials for a restore.
 */
namespace Sakura.Core.Common.Models;

public class ConnectionToRestoreDatabaseModel : ConnectionDatabaseModel
{
    public string ToDatabase { get; set; }
    public string ToUsername { get; set; }
    public string ToPassword { get; set; }
}
