/*
 * Carries an updated entity with its payload. The raw register array and the nested change
 * dictionary are optional and default to null when not passed.
 */
using Sakura.Modules.Entity.Models;
using System.Collections.Generic;

namespace Sakura.Core.Dto
{
    public class EntityUpdatedDto
    {
        public EntityModel Entity { get; set; }
        public object Payload { get; set; }
        public ushort[] RawPayload { get; set; }

        /// <summary>
        /// Данные об изменении сущности
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Data { get; set; }

        public EntityUpdatedDto(EntityModel entity, object payload, ushort[] rawPayload = null, Dictionary<string, Dictionary<string, object>> data = null)
        {
            Entity = entity;
            Payload = payload;
            RawPayload = rawPayload;
            Data = data;
        }
    }
}
