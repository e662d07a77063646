/*
 * Stored integration record; Type decides which JSON shape Config holds.
 */
using System;
using Sakura.Modules.Integration.Enums;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationModel
    {
        public int Id { get; set; }
        public IntegrationType Type { get; set; }
        public string Description { get; set; }
        public bool IsActual { get; set; }
        public string Config { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public DateTimeOffset? Synchronized { get; set; }
        /// <summary>
        /// When set, or when IsActual is false, the managers stop the integration.
        /// </summary>
        public DateTimeOffset? Deleted { get; set; }
    }
}
