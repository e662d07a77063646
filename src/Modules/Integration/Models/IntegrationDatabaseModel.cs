/*
 * Database connection settings plus the groups of tables to synchronize.
 */
using System.Collections.Generic;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationDatabaseModel
    {
        public IntegrationDatabaseConnectionModel Connection { get; set; }
        public List<IntegrationDatabaseGroupModel> Groups { get; set; }
    }
}
