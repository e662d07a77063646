/*
 * Filling task that also carries optional limit, car and driver ids.
 */
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Common.Models;

public class AsnFillingTask : FillingTask
{
    public int? LimitId { get; set; }
    public int? CarId { get; set; }
    public int? DriverId { get; set; }
}
