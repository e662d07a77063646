/*
 * Plain data holders for a filling unit. BaseAsnModel carries live readings, running volume and
 * mass totals and the active operation. BaseFillingModel records one filling with its identifiers,
 * start and end times, counter readings, dose and averaged measurements.
 */
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Unit;

public class BaseAsnModel
{
    public AsnOperation ActiveOperation { get; set; }

    public float Density { get; set; }
    public float Temperature { get; set; }
    public float Pressure { get; set; }
    public double SumVolume { get; set; }
    public double SumMass { get; set; }
}

public class BaseFillingModel : ICloneable
{
    public TypeOfOperation Type { get; set; }
    public ushort OptionalAttributes { get; set; }
    public string Algorithm { get; set; }
    public ControlSource Source { get; set; }
    public ushort NumberOfTZK { get; set; }
    public uint NumberOperation { get; set; }
    public uint AdditiveOperation { get; set; }

    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public double StartVolumeCounter { get; set; }
    public double EndVolumeCounter { get; set; }
    public double StartMassCounter { get; set; }
    public double EndMassCounter { get; set; }
    public float Dose { get; set; }
    public float Volume { get; set; }
    public float Mass { get; set; }

    public float Density { get; set; }
    public float MeanDensity { get; set; }
    public float Temperature { get; set; }
    public float MeanTemperature { get; set; }
    public ushort CheckSum { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy: value-typed fields are duplicated, while
    /// reference-typed ones such as Algorithm are shared with the source.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}
