/*
 * Holds a database column's name and type as two strings.
 */
namespace Sakura.Modules.Integration.Models;

public class IntegrationDatabaseColumnInfoModel
{
    public string Name { get; set; }
    public string Type { get; set; }
}
