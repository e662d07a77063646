/*
 * Deserialized entity meta. MappingTable gives each group's register offsets by attribute name,
 * plus "offset" and "size" entries. Attributes lists each group's attributes.
 */
using System.Collections.Generic;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Core.Entity.Simple
{
    public class SimpleEntityMeta
    {
        public Dictionary<string, Dictionary<string, ushort>> MappingTable { get; set; }
        public Dictionary<string, List<ConfigurationAttributeModel>> Attributes { get; set; }
    }
}
