/*
 * Registers the entity-signal services with dependency injection and maps their stored model to
 * the system.EntitySignalState table.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.EntitySignal.Interfaces;
using Sakura.Modules.EntitySignal.Managers;
using Sakura.Modules.EntitySignal.Models;
using Sakura.Modules.EntitySignal.Repositories;
namespace Sakura.Modules.EntitySignal;

public class EntitySignalModule : IModule
{
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddSingleton<EntitySignalManager>();

        builder.AddScoped<IEntitySignalRepository, EntitySignalRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<EntitySignalModel>().ToTable("EntitySignalState", "system");

        // Type is saved as its member name rather than a number, so renaming an enum member
        // changes what is written.
        builder.Entity<EntitySignalModel>().Property(p => p.Type).HasConversion<string>();
    }
}
