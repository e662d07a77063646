/*
 * Signal entry in entity meta; generic entities keep these in their stored meta.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationSignalModel
{
    public string Label { get; set; }
}
