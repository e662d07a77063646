/*
 * Flattened read model for one operation, which the operation repository exposes as its own set
 * without includes. It joins the operation's fields with ASN, out-task, operator shift, car,
 * driver, fuel type, document and additive operation data, kept as plain Ids and names. Unlike the
 * operation model, it has single Density and Temperature values and no last-reading fields. Nearly
 * every joined value is nullable, so a row can leave any of those parts empty.
 */
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Modules.Operation.Models;

public class FullOperationModel
{
    public long Id { get; set; }
    public int AsnId { get; set; }
    public string AsnName { get; set; }
    public long? TaskOutId { get; set; }
    public int? OperatorShiftId { get; set; }
    public DateTime? OperatorShiftStartTime { get; set; }
    public DateTime? OperatorShiftEndTime { get; set; }
    public string OperatorShiftName { get; set; }
    /// <summary>
    /// CarId and DriverId are long here, while the out-task model keys car and driver as int.
    /// </summary>
    public long? CarId { get; set; }
    public string CarNumber { get; set; }
    public string CarTrailerNumber { get; set; }
    public string CarBrand { get; set; }
    public long? DriverId { get; set; }
    public string DriverName { get; set; }
    public int? FuelTypeId { get; set; }
    public string FuelTypeName { get; set; }
    public long? DocumentId { get; set; }
    public string DocumentNumber { get; set; }
    public int? DocumentShiftId { get; set; }
    public TypeOfOperation Type { get; set; }
    public string Algorithm { get; set; }
    public ControlSource? SourceControl { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public float Dose { get; set; }
    public float? Volume { get; set; }
    public float? Mass { get; set; }
    public float? Density { get; set; }
    public float? Temperature { get; set; }
    public double? StartVolumeCounter { get; set; }
    public double? EndVolumeCounter { get; set; }
    public double? StartMassCounter { get; set; }
    public double? EndMassCounter { get; set; }
    public long? ExternalNumberOfTzk { get; set; }
    public long? ExternalNumber { get; set; }
    public long? ExternalAdditiveNumber { get; set; }
    public ushort? Checksum { get; set; }
    /// <summary>
    /// Additive fields hold the linked additive operation's dose, volume, mass and mean density and
    /// temperature, but no counters or last readings.
    /// </summary>
    public long? AdditiveOperationId { get; set; }
    public int? AdditiveAsnId { get; set; }
    public string AdditiveAsnName { get; set; }
    public float? AdditiveDose { get; set; }
    public float? AdditiveVolume { get; set; }
    public float? AdditiveMass { get; set; }
    public float? AdditiveMeanDensity { get; set; }
    public float? AdditiveMeanTemperature { get; set; }
}
