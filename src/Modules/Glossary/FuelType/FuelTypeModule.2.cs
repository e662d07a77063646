using Microsoft.EntityFrameworkCore;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Glossary.FuelType
{
    public class FuelTypeModule : IModule
    {
        public FuelTypeModule()
        {
        }

        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<Interfaces.IFuelTypeService, Services.FuelTypeService>();
            builder.AddScoped<Interfaces.IFuelTypeRepository, Repositories.FuelTypeRepository>();
        }

        /// <summary>
        /// Maps to glossary.FuelType and hides rows with Deleted set from every EF query on this
        /// entity; DeleteAsync relies on this.
        /// </summary>
        public void SetupContext(ModelBuilder builder)
        {
            // configure DB context only for module models
            builder.Entity<FuelTypeModel>().ToTable("FuelType", "glossary");

            // Query filters
            builder.Entity<FuelTypeModel>().HasQueryFilter(u => u.Deleted == null);
        }
    }
}
