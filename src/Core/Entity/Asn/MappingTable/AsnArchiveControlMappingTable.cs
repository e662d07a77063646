/*
 * Holds two ushort register positions, one for an archive operation request and one for an error
 * request; unlike the info tables, it defines no Parse method.
 */
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Common;
using Sakura.Core.Unit.Common.Helpers;
using Sakura.Core.Unit.Common.Models;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    public class AsnArchiveControlMappingTable : ModbusMappingTable
    {
        /// <summary>
        ///     Запрос операции
        /// </summary>
        public ushort RequestOperation { get; set; }
        /// <summary>
        ///     Запрос ошибки
        /// </summary>
        public ushort RequestError { get; set; }
    }
}
