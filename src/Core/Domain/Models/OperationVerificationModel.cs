/*
 * Entity for one verification run, extending TaskModel with the operator's and witness's shifts,
 * an optional document link, and the measured and computed volume and mass figures.
 */
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Shift.Models;

namespace Sakura.Core.Domain.Models;

public class OperationVerificationModel : TaskModel
{
    /// <summary>
    /// Nullable, so a run can exist without a document. VerificationProtocolModel.Operations uses
    /// this column as its foreign key.
    /// </summary>
    public int? DocumentId { get; set; }
    public int OperatorShiftId { get; set; }
    public ShiftModel OperatorShift { get; set; }
    public int WitnessShiftId { get; set; }
    public ShiftModel WitnessShift { get; set; }
    public bool WrittenOff { get; set; }
    public int MaterialMeasuringDevice { get; set; }
    public double LiquidTemperature { get; set; }
    public double CorrectFactorValue { get; set; }
    public double MeasurementStickV20 { get; set; }
    public double DoseVolumeAtLiquidTemperature { get; set; }
    public double RelationErrorVolume { get; set; }
    /// <summary>
    /// Unlike the volume figures above, these mass and density values may be null.
    /// </summary>
    public double? FluidDensity { get; set; }
    public double? AirDensity { get; set; }
    public double? DensityOfMaterialWeight { get; set; }
    public double? CorrectorFactorAirValue { get; set; }
    public double? EmptyGaugeMass { get; set; }
    public double? Weight { get; set; }
    public double? MassOfLiquidDose { get; set; }
    public double? RelationErrorMass { get; set; }
}
