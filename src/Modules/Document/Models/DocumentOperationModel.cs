/*
 * Link row that joins one document to one operation by their ids; the repository adds and removes
 * these pairs.
 */
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Document.Models
{
    public class DocumentOperationModel
    {
        public long DocumentId { get; set; }
        public DocumentModel Document { get; set; }

        public long OperationId { get; set; }
        public OperationModel Operation { get; set; }
    }
}
