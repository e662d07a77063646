/*
 * Flattened read shape of an additive operation. Next to the same measurement, counter and number
 * fields as the additive operation model, it carries the additive ASN's name and the Id and name
 * of a second ASN, with no navigation properties.
 */
namespace Sakura.Modules.Operation.Models;

public class FullAdditiveOperationModel
{
    public long Id { get; set; }
    public int AdditiveAsnId { get; set; }
    public string AdditiveAsnName { get; set; }
    /// <summary>
    /// AsnId and AsnName describe a second ASN besides the additive one.
    /// </summary>
    public int AsnId { get; set; }
    public string AsnName { get; set; }
    public string Mode { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public float Dose { get; set; }
    public float? Volume { get; set; }
    public float? Mass { get; set; }
    public float? MeanDensity { get; set; }
    public float? LastDensity { get; set; }
    public float? MeanTemperature { get; set; }
    public float? LastTemperature { get; set; }
    public double? StartVolumeCounter { get; set; }
    public double? EndVolumeCounter { get; set; }
    public double? StartMassCounter { get; set; }
    public double? EndMassCounter { get; set; }
    public long NumberOfOperation { get; set; }
    public long NumberOfUnit { get; set; }
    public long NumberOfDispenser { get; set; }
    public ushort? Checksum { get; set; }
}
