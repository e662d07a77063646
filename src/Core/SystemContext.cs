/*
 * Read-only model over PostgreSQL system catalogs: pg_catalog.pg_database lists databases and
 * information_schema.columns lists table columns. Keys are declared so EF Core can map these
 * views, and column queries skip system schemas unless IgnoreQueryFilters is used.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Models.PG;

namespace Sakura.Core;

public class SystemContext : DbContext
{
    public DbSet<PgDatabase> PgDatabases { get; set; }
    public DbSet<PgColumns> PgColumns { get; set; }

    public SystemContext(DbContextOptions<SystemContext> options)
        : base(options)
    {
    }
        
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PgDatabase>().ToTable("pg_database", "pg_catalog");
        modelBuilder.Entity<PgColumns>().ToTable("columns", "information_schema");

        modelBuilder.Entity<PgDatabase>().HasKey(u => u.oid);
        // A column is identified by its catalog, schema, table and column name together.
        modelBuilder.Entity<PgColumns>().HasKey(u=> new { u.TableCatalog, u.TableSchema, u.TableName, u.ColumnName});

        //Запрос по умолчанию. Исключаем Системные таблицы и схемы
        modelBuilder.Entity<PgColumns>().HasQueryFilter(u => u.TableSchema != "pg_catalog" && u.TableSchema != "information_schema");
    }
}
