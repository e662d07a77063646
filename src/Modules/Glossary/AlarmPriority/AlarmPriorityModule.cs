/*
 * Registers the alarm priority glossary with the application: RegisterModule adds its service and
 * repository as scoped dependencies, and SetupContext maps AlarmPriorityModel onto the
 * AlarmPriority table in the glossary schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.AlarmPriority.Interfaces;
using Sakura.Modules.Glossary.AlarmPriority.Models;
using Sakura.Modules.Glossary.AlarmPriority.Repositories;
using Sakura.Modules.Glossary.AlarmPriority.Services;

namespace Sakura.Modules.Glossary.AlarmPriority;

public class AlarmPriorityModule : IModule
{
  public void RegisterModule(IServiceCollection builder)
  {
    builder.AddScoped<IAlarmPriorityService, AlarmPriorityService>();
    builder.AddScoped<IAlarmPriorityRepository, AlarmPriorityRepository>();
  }

  public void SetupContext(ModelBuilder builder)
  {
    builder.Entity<AlarmPriorityModel>()
      .ToTable("AlarmPriority", "glossary");

    // Queries through this context skip rows with a Deleted timestamp unless the filter is
    // explicitly ignored, which is how the service's soft delete hides records.
    builder.Entity<AlarmPriorityModel>()
      .HasQueryFilter(u => u.Deleted == null);

    // Config is stored in a json column, so the text it holds is expected to be JSON.
    builder.Entity<AlarmPriorityModel>()
      .Property(u => u.Config)
      .HasColumnType("json");
  }

}
