/*
 * Persisted record of a typed, numbered document, optionally bound to a shift, holding free-form
 * key/value data and the operations linked to it.
 */
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Document.Models
{
    public class DocumentModel
    {
        public long Id { get; set; }

        public int DocumentTypeId { get; set; }
        public DocumentTypeModel DocumentType { get; set; }

        public string Number { get; set; }

        public DateTimeOffset CreatedAt { get; set; }
        /// <summary>
        /// Stays null while the document is open; once set, the filling service refuses further
        /// edits.
        /// </summary>
        public DateTimeOffset? ClosedAt { get; set; }

        public Dictionary<string, object> Data { get; set; }

        public int? ShiftId { get; set; }
        public ShiftModel Shift { get; set; }

        public List<OperationModel> Operations { get; set; }
    }
}
