/*
 * One tag reading with the limit it is checked against. It is pushed into AlarmManager, which
 * joins Operator and LimitValue into an alarm's ValueLimit text.
 */
namespace Sakura.Modules.Alarm.Dto;

public class AlarmEmitDto
{
    public int EntityId { get; set; }
    public string Tag { get; set; } = null!;
    public object? CurrentValue { get; set; }
    public object LimitValue { get; set; } = null!;
    public string Operator { get; set; } = null!;
    public string? Description { get; set; }
    public DateTimeOffset DateTime { get; set; }
    public int Priority { get; set; }
    public string? Instruction { get; set; }
}
