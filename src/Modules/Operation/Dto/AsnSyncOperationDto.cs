/*
 * Adds the last operation number to the close-operation message, so the sync handler's emitted
 * message carries both the saved operation and that number.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Dto;

public class AsnSyncOperationDto : AsnCloseOperationDto
{
    public AsnSyncOperationDto(AsnModel asn, OperationModel operation, uint lastOperationNumber) : base(asn, operation)
    {
        LastOperationNumber = lastOperationNumber;
    }

    public uint LastOperationNumber { get; set; }
}
