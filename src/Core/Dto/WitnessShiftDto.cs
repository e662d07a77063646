/*
 * Groups the operation verification records and the verification protocols returned for a witness
 * shift.
 */
using Sakura.Modules.Glossary.User.Models;
using Sakura.Core.Domain.Models;
using Sakura.Modules.Document.Models;
using System.Collections.Generic;

namespace Sakura.Core.Dto
{
    public class WitnessShiftDto
    {
        public IEnumerable<OperationVerificationModel> Operations { get; set; }
        public IEnumerable<VerificationProtocolModel> Documents { get; set; }
    }
}
