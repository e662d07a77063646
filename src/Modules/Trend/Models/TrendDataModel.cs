/*
 * One stored trend row: a timestamp and a JSON map from meta Id to value.
 */
namespace Sakura.Modules.Trend.Models;

public class TrendDataModel
{
    public long Id { get; set; }
    public DateTimeOffset Time { get; set; }
    public string Data { get; set; }
}
