using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.FuelType.Interfaces;
using Sakura.Modules.Glossary.FuelType.Repositories;
using Sakura.Modules.Glossary.FuelType.Services;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType;

public class FuelTypeModule : IModule
{
  public FuelTypeModule()
  {
  }

  public void RegisterModule(IServiceCollection builder)
  {
    // Scoped: one service and one repository per request.
    builder.AddScoped<IFuelTypeService, FuelTypeService>();
    builder.AddScoped<IFuelTypeRepository, FuelTypeRepository>();
  }

  /// <summary>
  /// Maps to glossary.FuelType and hides rows with Deleted set from every EF query on this
  /// entity; DeleteAsync relies on this.
  /// </summary>
  public void SetupContext(ModelBuilder builder)
  {
    // configure DB context only for module models
    // Same layout as the other glossary modules: a table in the glossary schema, soft-deleted rows
    // hidden, and Config as a json column.
    builder.Entity<FuelTypeModel>().ToTable("FuelType", "glossary");
    // Query filters
    builder.Entity<FuelTypeModel>()
      .HasQueryFilter(u => u.Deleted == null);
    builder.Entity<FuelTypeModel>().Property(u => u.Config).HasColumnType("json");
  }
}
