/*
 * Base task record for an ASN, with creation and optional closing times and an optional link to an
 * operation.
 */
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Models;

public class TaskModel
{
    public long Id { get; set; }

    public int AsnId { get; set; }

    public AsnModel Asn { get; set; }

    public long? OperationId { get; set; }

    public OperationModel Operation { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? ClosedAt { get; set; }
}
