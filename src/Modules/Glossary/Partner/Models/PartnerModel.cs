/*
 * Holds a partner with its name, description and contracts, plus a soft-delete flag.
 */
using System.Collections.Generic;

namespace Sakura.Modules.Glossary.Partner.Models
{
    public class PartnerModel
    {
        public int Id { get; set; }
        
        public string Name { get; set; }
        public string Description { get; set; }

        public List<ContractModel> Contracts { get; set; } 
        public bool MarkDeleted { get; set; } 

    }
}
