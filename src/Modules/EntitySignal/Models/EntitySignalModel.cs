/*
 * Stores one alarm occurrence for an entity and tag; TimeOn marks when it was raised, and a null
 * TimeOff means it is still active.
 */
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.EntitySignal.Models;

public class EntitySignalModel
{
    public long Id { get; set; }
    
    public int EntityId { get; set; }
    public EntityModel Entity { get; set; }

    public Core.Common.Models.AlarmType Type { get; set; }
    public string Tag { get; set; }
    public string Message { get; set; }

    public DateTimeOffset TimeOn { get; set; }
    public DateTimeOffset? TimeOff { get; set; }
}
