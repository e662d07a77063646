/*
 * Plain row classes for PostgreSQL catalog data. PgColumns maps columns by the snake_case names
 * used in information_schema.columns, and PgDatabase mirrors pg_database's oid and datname.
 */
namespace Sakura.Core.Domain.Models.PG;

public class PgColumns
{
    [System.ComponentModel.DataAnnotations.Schema.Column("table_catalog")]
    public string TableCatalog { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("table_schema")]
    public string TableSchema { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("table_name")]
    public string TableName { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column("column_name")]
    public string ColumnName { get; set; }

    /// <summary>
    /// udt_name holds the underlying type name, such as int4 or varchar, rather than the data_type
    /// text.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column("udt_name")]
    public string ColumnType { get; set; }
}

public class PgDatabase
{
    public int oid { get; set; }
    public string datname { get; set; }
}
