/*
 * One limit alarm rule for an attribute: an Operator string paired with a float threshold Value,
 * plus priority, instruction and description text.
 */
using System.Text.Json;

namespace Sakura.Modules.Configuration.Models;

public class ConfigurationAttributeLimitAlarmItem
{
    public string Operator { get; set; }
    public float Value { get; set; }
    public int Priority { get; set; }
    public string Instruction { get; set; }
    public string Description { get; set; }
}
