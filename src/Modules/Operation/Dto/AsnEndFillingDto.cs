/*
 * Pairs an ASN with the filling payload that the end-filling handler logs and saves as an
 * operation.
 */
using Sakura.Core.Unit;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Dto;

public class AsnEndFillingDto
{
    public AsnEndFillingDto(AsnModel asn, BaseFillingModel filling)
    {
        Asn = asn;
        Payload = filling;
    }

    public AsnModel Asn { get; set; }

    public BaseFillingModel Payload { get; set; }
}
