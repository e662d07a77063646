/*
 * One alarm occurrence for an entity's tag. TimeOff is null while the limit still holds, and
 * TimeAck is null until someone acknowledges it. ValueLimit holds the operator and limit as "op
 * limit", for example "> 50". AlarmManager splits that text on its space to check the alarm again.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.AlarmPriority.Models;
using Sakura.Modules.Glossary.Instruction.Models;
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Alarm.Models;

public class AlarmModel
{
    public long Id { get; set; }
    public int? PriorityId { get; set; }
    public AlarmPriorityModel? Priority { get; set; }
    public int? InstructionId { get; set; }
    public InstructionModel? Instruction { get; set; }
    public DateTimeOffset TimeOn { get; set; }
    public DateTimeOffset? TimeOff { get; set; }
    public DateTimeOffset? TimeAck { get; set; }
    public string? AckComment { get; set; }
    public int? AckUserId { get; set; }
    public UserModel? AckUser { get; set; }
    public int EntityId { get; set; }
    public EntityModel? Entity { get; set; }
    public string? Description { get; set; }
    public string? Value { get; set; }
    public string? ValueLimit { get; set; }
    public string? Tag { get; set; }
}
