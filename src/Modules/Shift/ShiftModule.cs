/*
 * Registers the shift services for dependency injection and maps ShiftModel to the "Shift" table
 * in the "system" schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Shift.Models;
using Sakura.Modules.Shift.Repositories;
using Sakura.Modules.Shift.Services;

namespace Sakura.Modules.Shift;
public class ShiftModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        // Registered as scoped, yet ShiftManager keeps its cache in a static field, so every scope
        // sees one shared set of open shifts.
        builder.AddScoped<ShiftManager>();
        builder.AddScoped<IOperatorShiftService, OperatorShiftService>();
        builder.AddScoped<IWitnessShiftService, WitnessShiftService>();
        builder.AddScoped<IShiftRepository, ShiftRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<ShiftModel>().ToTable("Shift", "system");
        // The UserRole enum is stored by name, e.g. Operator as "Operator", not as a number.
        builder.Entity<ShiftModel>().Property(p => p.Type).HasConversion<string>();
    }
}
