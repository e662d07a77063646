/*
 * Wires glossary meta into the app by registering its service and repository per scope. It maps
 * the entity to the system schema, hides soft-deleted rows, and gives Attributes and Config JSON
 * column types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.GlossaryMeta.Interfaces;
using Sakura.Modules.GlossaryMeta.Models;
using Sakura.Modules.GlossaryMeta.Repositories;
using Sakura.Modules.GlossaryMeta.Services;

namespace Sakura.Modules.GlossaryMeta
{
  public class GlossaryMetaModule : IModule
  {
    public void RegisterModule(IServiceCollection builder)
    {
      builder.AddScoped<IGlossaryMetaService, GlossaryMetaService>();
      builder.AddScoped<IGlossaryMetaRepository, GlossaryMetaRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
      builder.Entity<GlossaryMetaModel>().ToTable("GlossaryMeta", "system");

      // Records marked deleted by the service vanish from every later query, including list and
      // lookup by id.
      builder.Entity<GlossaryMetaModel>()
        .HasQueryFilter(u => u.Deleted == null);
      // The model types these as object, but the service always assigns serialized text before
      // saving.
      builder.Entity<GlossaryMetaModel>()
        .Property(u => u.Attributes)
        .HasColumnType("json");
      builder.Entity<GlossaryMetaModel>()
        .Property(u => u.Config)
        .HasColumnType("json");
    }
  }
}
