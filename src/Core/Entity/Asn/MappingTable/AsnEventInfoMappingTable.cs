/*
 * Adds no members to ModbusMappingTable; AsnMappingTable holds an instance of it as EventInfo.
 */
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    public class AsnEventInfoMappingTable : ModbusMappingTable
    {
    }
}
