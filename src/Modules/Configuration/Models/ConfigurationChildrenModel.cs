/*
 * Links a parent entity to a child; the import resolves Id through its id mapping.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationChildrenModel
{
    public int Id { get; set; }
    public string As { get; set; }
}
