/*
 * State alarm rule for a data item: a boolean Value with priority, instruction and description.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeStateAlarmItem
{
    public bool Value { get; set; }
    public int Priority { get; set; }
    public string Instruction { get; set; }
    public string Description { get; set; }
}
