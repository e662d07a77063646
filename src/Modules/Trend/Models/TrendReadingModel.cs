/*
 * One timestamped set of measurements for an AsnId. Each value is nullable, so a reading may carry
 * only some of them.
 */
namespace Sakura.Modules.Trend.Models;

public class TrendReadingModel
{
    public long Id { get; set; }
    public int AsnId { get; set; }
    public DateTimeOffset Time { get; set; }
    public float? Temperature { get; set; }
    public float? Pressure { get; set; }
    public float? Density { get; set; }
    public double? SumVolume { get; set; }
    public double? SumMass { get; set; }
}
