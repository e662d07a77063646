/*
 * Plugs the unit feature into the application by registering its service and repository per scope
 * and setting up the EF Core mapping for UnitModel.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Sakura.Core;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;
using Sakura.Modules.Glossary.Unit.Repositories;
using Sakura.Modules.Glossary.Unit.Services;

namespace Sakura.Modules.Glossary.Unit
{
    public class UnitModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<IUnitService, UnitService>();
            builder.AddScoped<IUnitRepository, UnitRepository>();
        }

        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<UnitModel>().ToTable("Unit", "system");

            builder.Entity<UnitModel>(u => u.Property(p => p.Config).HasColumnType("json"));
            
            // This global filter makes rows with Deleted set invisible to normal queries, which is
            // how UnitService's soft delete hides units.
            builder.Entity<UnitModel>().HasQueryFilter(u => u.Deleted == null);
            // These enums are stored by member name, so renaming a member stops existing rows from
            // mapping to it.
            builder.Entity<UnitModel>().Property(e => e.State).HasConversion<string>();
            builder.Entity<UnitModel>().Property(e => e.Type).HasConversion<string>();
        }
    }
}
