/*
 * Registers the driver glossary's service and repository in the dependency-injection container and
 * maps its entities onto the EF Core model. SetupContext puts drivers and their car links in the
 * "glossary" schema. It hides drivers with a Deleted time through a query filter and keys the link
 * table on the driver–car pair.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.Driver.Models;

namespace Sakura.Modules.Glossary.Driver
{
    public class DriverModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<Interfaces.IDriverService, Services.DriverService>();
            builder.AddScoped<Interfaces.IDriverRepository, Repositories.DriverRepository>();
        }

        public void SetupContext(ModelBuilder builder)
        {
            // configure DB context only for module models
            builder.Entity<DriverModel>().ToTable("Driver", "glossary");
            builder.Entity<DriverCarsModel>().ToTable("DriverCar", "glossary");

            // Query filters
            builder.Entity<DriverModel>().HasQueryFilter(u => u.Deleted == null);

            // Configure many to many relations
            builder.Entity<DriverCarsModel>()
                .HasKey(t => new { t.DriverId, t.CarId});
            // Each link row points at one driver through DriverId, and a driver gathers its link
            // rows in its Cars list.
            builder.Entity<DriverCarsModel>()
                .HasOne(u => u.Driver)
                .WithMany(u => u.Cars)
                .HasForeignKey( u => u.DriverId);
        }
    }
}
