using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Sakura.Core.Factories
{
    /// <summary>
    /// Репозиторий контекста.
    /// </summary>
    public class RepositoryContextFactory
    {
        /// <summary>
        /// Свойство строки для подключения.
        /// </summary>
        public string ConnectionString { get; protected set; }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="connectionString">Строка подключения.</param>
        public RepositoryContextFactory(string connectionString) => ConnectionString = connectionString;

        /// <summary>
        /// Создать экземпляр контекста.
        /// </summary>
        /// <returns>Возвращает экземпляр контекста.</returns>
        public ApplicationContext CreateAppDbContext()
        {
            var optionsBuilder = new DbContextOptionsBuilder<ApplicationContext>();
            optionsBuilder.UseNpgsql(ConnectionString);
            // Entities from this context are not tracked, so changes must be attached or marked
            // explicitly before SaveChanges.
            optionsBuilder.UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking);
            // Suppresses only the foreign-key-to-unrelated-tables warning; all other EF warnings
            // keep their default handling.
            optionsBuilder.ConfigureWarnings(wa => wa.Ignore(RelationalEventId.ForeignKeyPropertiesMappedToUnrelatedTables));

            return new ApplicationContext(optionsBuilder.Options);
        }

        /// <summary>
        /// Создать экземпляр контекста.
        /// </summary>
        /// <returns>Возвращает экземпляр контекста.</returns>
        public DbContext CreateEmptyDbContext()
        {
            // This context has no entity model, so it can only run raw SQL or use the Database
            // facade.
            var optionsBuilder = new DbContextOptionsBuilder<DbContext>();
            optionsBuilder.UseNpgsql(ConnectionString);

            return new DbContext(optionsBuilder.Options);
        }

        /// <summary>
        /// Создать экземпляр контекста для таблиц пользователей.
        /// </summary>
        /// <returns>Возвращает экземпляр контекста.</returns>
        public SystemContext CreateSystemDbContext()
        {
            // Unlike the application context, this one keeps EF's default change tracking.
            var optionsBuilder = new DbContextOptionsBuilder<SystemContext>();
            optionsBuilder.UseNpgsql(ConnectionString);
            return new SystemContext(optionsBuilder.Options);
        }
    }
}
