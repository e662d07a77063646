/*
 * Registers the symbol repository and service as scoped dependencies. It maps SymbolModel to the
 * Symbol table in the system schema, hides soft-deleted rows through a global query filter and
 * stores Attributes in a json column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.Symbol.Interfaces;
using Sakura.Modules.Glossary.Symbol.Models;
using Sakura.Modules.Glossary.Symbol.Repositories;
using Sakura.Modules.Glossary.Symbol.Services;

namespace Sakura.Modules.Glossary.Symbol
{
    public class SymbolModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<ISymbolRepository, SymbolRepository>();
            builder.AddScoped<ISymbolService, SymbolService>();
        }

        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<SymbolModel>().ToTable("Symbol", "system");
            // Every query on SymbolModel then skips rows whose Deleted is set, unless a query
            // explicitly ignores query filters.
            builder.Entity<SymbolModel>().HasQueryFilter(u => u.Deleted == null);
            builder.Entity<SymbolModel>().Property(p => p.Attributes).HasColumnType("json");
        }
    }
}
