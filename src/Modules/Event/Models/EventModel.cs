/*
 * A stored record of one event: which action happened, to which entity, when, by which user, and a
 * JSON payload.
 */
using System;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Event.Models
{
    public class EventModel
    {
        public long Id { get; set; }
        public long? EntityId { get; set; }
        public EventAction Action { get; set; }
        public DateTimeOffset Time { get; set; }
        public string Payload { get; set; }
        /// <summary>
        /// Null when no user was current at the time the event was recorded.
        /// </summary>
        public int? UserId { get; set; }
        public UserModel User { get; set; }
    }
}
