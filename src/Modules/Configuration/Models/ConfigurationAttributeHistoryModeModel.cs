/*
 * History setting for an attribute: a description plus a float dead band.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeHistoryModeModel
{
    public string Description { get; set; }
    public float DeadBand { get; set; }
}
