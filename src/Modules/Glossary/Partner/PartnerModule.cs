/*
 * Registers the partner, limit and contract services and repositories for dependency injection,
 * and maps their three models to tables in the glossary schema, where rows whose MarkDeleted flag
 * is set are hidden from queries.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Glossary.Partner.Repositories;
using Sakura.Modules.Glossary.Partner.Services;

namespace Sakura.Modules.Glossary.Partner;

public class PartnerModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // Scoped lifetime creates one instance per request scope, so services and repositories
        // resolved within the same request share that scope's objects.
        builder.AddScoped<ILimitService, LimitService>();
        builder.AddScoped<IPartnerService, PartnerService>();
        builder.AddScoped<IContractService, ContractService>();
        builder.AddScoped<ILimitRepository, LimitRepository>();
        builder.AddScoped<IPartnerRepository, PartnerRepository>();
        builder.AddScoped<IContractRepository, ContractRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<PartnerModel>().ToTable("Partner", "glossary");
        builder.Entity<LimitModel>().ToTable("Limit", "glossary");
        builder.Entity<ContractModel>().ToTable("Contract", "glossary");

        // These global query filters apply to LINQ queries on each entity, so soft-deleted rows
        // stay hidden unless a query calls IgnoreQueryFilters.
        builder.Entity<PartnerModel>().HasQueryFilter(p => !p.MarkDeleted);
        builder.Entity<LimitModel>().HasQueryFilter(p => !p.MarkDeleted);
        builder.Entity<ContractModel>().HasQueryFilter(p => !p.MarkDeleted);
    }
}
