/*
 * Groups one entity's configuration: attributes keyed by name, the algorithm list, error texts
 * keyed by code, and the register mapping table.
 */
using Sakura.Core.Entity.Asn.MappingTable;
using Sakura.Modules.Configuration.Models;
using System.Collections.Generic;

namespace Sakura.Core.Entity.Asn
{
    public class AsnEntityMeta
    {
        public Dictionary<string, List<ConfigurationAttributeModel>> Attributes { get; set; }
        /// <summary>
        /// Operation parsing indexes this list by the raw algorithm register value, so list
        /// position is the algorithm number.
        /// </summary>
        public List<ConfigurationAlgorithmModel> Algorithms { get; set; }
        public Dictionary<int, string> ErrorCodes { get; set; }
        public AsnMappingTable MappingTable { get; set; }
    }
}
