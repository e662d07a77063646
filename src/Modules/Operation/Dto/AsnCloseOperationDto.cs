/*
 * Pairs an ASN with its saved operation so the ASN end-filling handler can emit both through the
 * hub.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Dto;

public class AsnCloseOperationDto
{
    public AsnCloseOperationDto(AsnModel asn, OperationModel operation)
    {
        Asn = asn;
        Operation = operation;
    }

    public AsnModel Asn { get; set; }

    public OperationModel Operation { get; set; }
}
