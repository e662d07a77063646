/*
 * Plugs the entity module into the host. RegisterModule adds scoped services and repositories to
 * the container, so each request scope gets its own instances. SetupContext maps the four models
 * to tables in the system schema on the EF Core model builder.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Repositories;
using Sakura.Modules.Entity.Services;

namespace Sakura.Modules.Entity;

public class EntityModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<IEntityService, EntityService>();
        builder.AddScoped<IAsnService, AsnService>();
        builder.AddScoped<IAdditiveAsnService, AdditiveAsnService>();
        builder.AddScoped<IEntityRepository, EntityRepository>();
        builder.AddScoped<IEntityHierarchyRepository, EntityHierarchyRepository>();
        builder.AddScoped<IAsnRepository, AsnRepository>();
        builder.AddScoped<IAdditiveAsnRepository, AdditiveAsnRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<EntityModel>().ToTable("Entity", schema: "system");
        builder.Entity<AsnModel>().ToTable("Asn" , schema: "system");
        builder.Entity<AdditiveAsnModel>().ToTable("AdditiveAsn" , schema: "system");
        builder.Entity<EntityHierarchyModel>().ToTable("EntityHierarchy" , schema: "system");
        
        // Soft delete: any EntityModel row with a Deleted value is left out of every query on this
        // set unless that query calls IgnoreQueryFilters.
        builder.Entity<EntityModel>()
            .HasQueryFilter(u => u.Deleted == null);
        
        builder.Entity<EntityModel>(u => u.Property(p => p.Setting).HasColumnType("json"));
        builder.Entity<EntityModel>(u => u.Property(p => p.Meta).HasColumnType("json"));        
        builder.Entity<EntityModel>(u => u.Property(p => p.Config).HasColumnType("json"));
        // Type and State are saved as their enum member names rather than numbers, so renaming a
        // member changes what existing rows must hold.
        builder.Entity<EntityModel>().Property(u => u.Type).HasConversion<string>();
        builder.Entity<AsnModel>().Property(u => u.State).HasConversion<string>(); 
    }
}
