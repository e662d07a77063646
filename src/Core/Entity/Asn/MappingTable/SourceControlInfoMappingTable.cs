/*
 * Reads the source-control block (available sources, state, pending request and active source)
 * from fixed register positions. The active source is produced as a caller-chosen enum type.
 */
using Sakura.Core.Entity.Asn.Enums;
using Sakura.Core.Entity.Asn.Models;
using Sakura.Core.Entity.Common;
using System;

namespace Sakura.Core.Entity.Asn.MappingTable
{
    public class SourceControlInfoMappingTable<TSourceEnum> : ModbusMappingTable
        where TSourceEnum : struct
    {
        /// <summary>
        ///     Доступные источники управления
        /// </summary>
        public ushort Available { get; set; }
        /// <summary>
        ///     Состояние
        /// </summary>
        public ushort State { get; set; }
        /// <summary>
        ///     Запрос
        /// </summary>
        public ushort Request { get; set; }
        /// <summary>
        ///     Источник
        /// </summary>
        public ushort Source { get; set; }
        /// <summary>
        /// Enum.Parse accepts the register's decimal text, so an undefined number such as 7 still
        /// yields that value without error. A TSourceEnum that is a struct but not an enum throws
        /// ArgumentException here.
        /// </summary>
        public SourceControlInfoModel<TSourceEnum> Parse(ushort[] data)
            => new()
            {
                Available = data[Available],
                State = (SourceControlState)data[State],
                Request = (SourceControlCommand)data[Request],
                Source = Enum.Parse<TSourceEnum>(data[Source].ToString())
            };
    }
}
