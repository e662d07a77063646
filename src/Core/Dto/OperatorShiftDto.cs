/*
 * Groups the task output models and the documents returned for an operator shift.
 */
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Operation.Models;
using System.Collections.Generic;

namespace Sakura.Core.Dto
{
    public class OperatorShiftDto
    {
        public IEnumerable<TaskOutModel> Operations { get; set; }
        public IEnumerable<DocumentModel> Documents { get; set; }
    }
}
