/*
 * External error entry: referenced entity id, label and a used flag.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationErrorModel
{
    public int EntityId { get; set; }
    public string Label { get; set; }
    public bool Used { get; set; }
}
