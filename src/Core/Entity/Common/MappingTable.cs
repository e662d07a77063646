/*
 * Empty base type that ModbusMappingTable extends with register offsets.
 */
namespace Sakura.Core.Entity.Common;

public class MappingTable
{
}
