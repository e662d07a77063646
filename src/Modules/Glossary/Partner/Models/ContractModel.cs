/*
 * Holds one contract between a partner and the business, with its number, its date kept as a plain
 * string, and the volume limits it grants.
 */
using System.Collections.Generic;

namespace Sakura.Modules.Glossary.Partner.Models
{
    public class ContractModel
    {
        public int Id { get; set; }

        public int PartnerId { get; set; }
        public PartnerModel Partner { get; set; }


        public string Number { get; set; }
        public string Date { get; set; }

        public List<LimitModel> Limits { get; set; }
        /// <summary>
        /// Soft-delete flag set by the contract delete action instead of removing the row.
        /// </summary>
        public bool MarkDeleted { get; set; } 

    }
}
