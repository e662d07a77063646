/*
 * Entity meta parsed from JSON: attribute lists and register mapping tables, both keyed by group
 * name.
 */
using Sakura.Modules.Configuration.Models;

namespace Sakura.Core.Entity.ModbusRegister
{
    public class ModbusRegisterEntityMeta
    {
        public Dictionary<string, List<ConfigurationAttributeModel>> Attributes { get; set; }
        public Dictionary<string, Dictionary<string, ushort>> MappingTable { get; set; }
    }
}
