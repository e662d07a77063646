/*
 * Pairs an ASN with a task model; the constructor stores its filling argument as Payload.
 */
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Core.Dto
{
    public class AsnCreateOperationDto
    {
        public AsnModel Asn { get; set; }
        public TaskModel Payload { get; set; }

        public AsnCreateOperationDto(AsnModel asn, TaskModel filling)
        {
            Asn = asn;
            Payload = filling;
        }
    }
}
