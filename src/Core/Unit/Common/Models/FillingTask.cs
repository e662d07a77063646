namespace Sakura.Core.Unit.Common.Models;

/// <summary>
/// What a loading arm is asked to fill: the algorithm's label, the dose and the operation type.
/// </summary>
public class FillingTask
{
    public string Algorithm { get; set; }
    public float? Dose { get; set; }
    public float? AdditiveDose { get; set; }
    public float? AdditiveConcentration { get; set; }
    public TypeOfOperation TypeOfOperation { get; set; }
}
