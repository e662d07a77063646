/*
 * A configured alarm limit for an entity's tag: an operator with either a numeric Value or a
 * boolean State. It also holds an optional priority, instruction and description.
 */
using Sakura.Modules.Glossary.AlarmPriority.Models;
using Sakura.Modules.Glossary.Instruction.Models;

namespace Sakura.Modules.Alarm.Models;

public class AlarmSettingModel
{
    public int Id { get; set; }
    public int EntityId { get; set; }
    public string? Tag { get; set; }
    public string? Operator { get; set; }
    public float? Value { get; set; }
    public bool? State { get; set; }
    public int? AlarmPriorityId { get; set; }
    public AlarmPriorityModel? AlarmPriority { get; set; }
    public int? InstructionId { get; set; }
    public InstructionModel? Instruction { get; set; }
    public string? Description { get; set; }
}
