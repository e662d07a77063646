/*
 * Holds one alarm signal for an entity: its tag, message, alarm type, raised-or-cleared state and
 * time.
 */
namespace Sakura.Modules.EntitySignal.Dto;

public class EntitySignalShortDto
{
    public int EntityId { get; set; }

    public Core.Common.Models.AlarmType Type { get; set; }
    public string Tag { get; set; }
    public string Message { get; set; }

    public bool State { get; set; }

    public DateTimeOffset DateTime { get; set; }
}
