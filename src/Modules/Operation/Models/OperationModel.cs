/*
 * Entity for one saved fuelling operation on an ASN. The operation service's save returns it, and
 * the operation repository loads it with its ASN and fuel type. It holds the dose and the measured
 * volume, mass, density and temperature with their last readings, start and end counters, external
 * numbers and a checksum. It also links to an optional additive operation and to documents.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Models;

public class OperationModel
{
    public long Id { get; set; }

    public long? AdditiveOperationId { get; set; }
    
    public TypeOfOperation Type { get; set; }

    public string Algorithm { get; set; }

    public ControlSource? SourceControl { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }

    public float Dose { get; set; }

    public float? Volume { get; set; }

    public float? Mass { get; set; }

    public float? Density { get; set; }

    public float? LastDensity { get; set; }

    public float? Temperature { get; set; }

    public float? LastTemperature { get; set; }

    public double? StartVolumeCounter { get; set; }

    public double? EndVolumeCounter { get; set; }

    public double? StartMassCounter { get; set; }

    public double? EndMassCounter { get; set; }

    public long? ExternalNumberOfTzk { get; set; }

    public long? ExternalNumber { get; set; }
    
    public long? ExternalAdditiveNumber { get; set; }
    
    public ushort? Checksum { get; set; }
    
    public int AsnId { get; set; }

    public AsnModel Asn { get; set; }
    
    /// <summary>
    /// The repository's default query does not load Documents, since it includes only the ASN and
    /// the ASN's fuel type.
    /// </summary>
    public List<DocumentModel> Documents { get; set; }
}
