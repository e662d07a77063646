/*
 * One buffered reading of an entity, with values keyed first by group, then by name.
 */
namespace Sakura.Modules.Trend.Dto;

public class TrendDataDto
{
    public int EntityId { get; set; }

    public DateTime Time { get; set; }

    public Dictionary<string, Dictionary<string, object>> Data { get; set; }
}
