/*
 * Extends the end-filling payload with a last operation number, which the sync handler logs and
 * passes on in its emitted message.
 */
using Sakura.Core.Unit;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Operation.Dto;

public class AsnSyncFillingDto : AsnEndFillingDto
{
    public AsnSyncFillingDto(AsnModel asn, BaseFillingModel filling, uint lastOperationNumber) : base(asn, filling)
    {
        LastOperationNumber = lastOperationNumber;
    }

    public uint LastOperationNumber { get; set; }
}
