/*
 * Holds one additive dosing operation, linked to its additive ASN by AdditiveAsnId and the
 * AdditiveAsn navigation.
 */
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Models;

public class AdditiveOperationModel
{
    public long Id { get; set; }
    public int AdditiveAsnId { get; set; }
    public AdditiveAsnModel AdditiveAsn { get; set; }
    public string Mode { get; set; }
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Only the start time, dose and the three numbers are required; the end time, the measured
    /// values, the counters and the checksum are nullable.
    /// </summary>
    public DateTime? EndTime { get; set; }
    public float Dose { get; set; }
    public float? Volume { get; set; }
    public float? Mass { get; set; }
    public float? MeanDensity { get; set; }
    public float? LastDensity { get; set; }
    public float? MeanTemperature { get; set; }
    public float? LastTemperature { get; set; }
    /// <summary>
    /// Counters are doubles, while the per-operation measurements above are floats.
    /// </summary>
    public double? StartVolumeCounter { get; set; }
    public double? EndVolumeCounter { get; set; }
    public double? StartMassCounter { get; set; }
    public double? EndMassCounter { get; set; }
    public long NumberOfOperation { get; set; }
    public long NumberOfUnit { get; set; }
    public long NumberOfDispenser { get; set; }
    public ushort? Checksum { get; set; }
}
