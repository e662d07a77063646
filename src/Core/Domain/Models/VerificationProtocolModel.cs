/*
 * Entity for a verification protocol: the instrument (Asn), ambient conditions, text results of
 * the individual checks, and the verification operations it covers.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Entity.Models;

namespace Sakura.Core.Domain.Models;

public class VerificationProtocolModel
{
    public int Id { get; set; }
    public DocumentModel? Document { get; set; }
    public int AsnId { get; set; }
    public AsnModel Asn { get; set; }
    public string CalibrationPoint { get; set; }
    public string ControlEquipment { get; set; }
    public float AmbientTemperature { get; set; }
    public float RelativeHumidity { get; set; }
    public string ResultOfExternalExamination { get; set; }
    public string ResultOfTest { get; set; }
    public string ResultOfSoftwareCheck { get; set; }

    /// <summary>
    /// Names the dependent's foreign key, so the operations listed here are those whose DocumentId
    /// equals this protocol's Id.
    /// </summary>
    [ForeignKey("DocumentId")]
    public List<OperationVerificationModel> Operations { get; set; }
}
