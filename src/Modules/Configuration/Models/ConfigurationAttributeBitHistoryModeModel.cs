/*
 * Per-bit history setting that pairs a category with a description, used by attribute data items.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeBitHistoryModeModel
{
    public ConfigurationAttributeCategoryType Category { get; set; }
    public string Description { get; set; }
}
