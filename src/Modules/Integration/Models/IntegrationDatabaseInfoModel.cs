/*
 * Describes a table and its columns, by schema and name.
 */
using System.Collections.Generic;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationDatabaseInfoModel
    {
        public string TableSchema { get; set; }
        public string TableName { get; set; }
        public List<IntegrationDatabaseColumnInfoModel> Columns { get; set; }
    }
}
