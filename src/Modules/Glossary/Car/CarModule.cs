/*
 * Plugs the car glossary into the application: RegisterModule adds the car service and repository
 * as scoped dependencies, and SetupContext maps CarModel onto the Car table of the glossary
 * schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core;
using Sakura.Modules.Glossary.Car.Interfaces;
using Sakura.Modules.Glossary.Car.Models;
using Sakura.Modules.Glossary.Car.Repositories;
using Sakura.Modules.Glossary.Car.Services;
using ApplicationContext = Sakura.Core.ApplicationContext;


namespace Sakura.Modules.Glossary.Car
{
    public class CarModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<ICarService, CarService>();
            builder.AddScoped<ICarRepository, CarRepository>();
        }

        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<CarModel>().ToTable("Car", "glossary");
            
            // Global filter: rows whose Deleted is set are left out of EF queries on CarModel.
            builder.Entity<CarModel>().HasQueryFilter(u => u.Deleted == null);
        }
    }
}
