/*
 * Describes how one resource type maps onto one database table and its key, update and state
 * columns.
 */
using System.Collections.Generic;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationDatabaseGroupModel
    {
        public ResourceType Resource { get; set; }
        public IntegrationDatabaseSynchronizationType SynchronizationType { get; set; }
        public string TableName { get; set; }
        public string PrimaryColumn { get; set; }
        public string UpdatedColumn { get; set; }
        public string StateColumn { get; set; }
        /// <summary>
        /// Column names held in a plain string-to-string dictionary.
        /// </summary>
        public Dictionary<string, string> ResourceColumnMapping { get; set; }
    }
}
