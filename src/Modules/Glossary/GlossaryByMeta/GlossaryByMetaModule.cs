/*
 * Wires the by-meta glossary into the application by registering its service and repository per
 * scope and mapping the entity to the ByMeta table in the glossary schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.GlossaryByMeta.Interfaces;
using Sakura.Modules.Glossary.GlossaryByMeta.Models;
using Sakura.Modules.Glossary.GlossaryByMeta.Repositories;
using Sakura.Modules.Glossary.GlossaryByMeta.Services;

namespace Sakura.Modules.Glossary.GlossaryByMeta;

public class GlossaryByMetaModule : IModule
{
  public void RegisterModule(IServiceCollection builder)
  {
    builder.AddScoped<IGlossaryByMetaService, GlossaryByMetaService>();
    builder.AddScoped<IGlossaryByMetaRepository, GlossaryByMetaRepository>();
  }

  public void SetupContext(ModelBuilder builder)
  {
    builder.Entity<GlossaryByMetaModel>().ToTable("ByMeta", "glossary");
    // A row with Deleted set stays in the table but drops out of every query on this entity.
    builder.Entity<GlossaryByMetaModel>()
      .HasQueryFilter(u => u.Deleted == null);
    builder.Entity<GlossaryByMetaModel>().Property(u => u.Attributes).HasColumnType("json");
  }

}
