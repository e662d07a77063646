/*
 * Registers the operation module's services, hub handlers and repositories with the dependency
 * container, and maps its entities to tables and a view in the operation schema. Every
 * registration is scoped, so one instance is shared within a scope such as a single request.
 * SetupContext receives the context's model builder and only adds mappings to it; it creates no
 * tables itself.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Common;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Operation.Handlers;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Operation.Repositories;
using Sakura.Modules.Operation.Services;

namespace Sakura.Modules.Operation
{
    public class OperationModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<ITaskOutService, TaskOutService>();
            builder.AddScoped<IOperationService, OperationService>();
            builder.AddScoped<IAdditiveOperationService, AdditiveOperationService>();

            // Both the end-of-filling message and the sync-filling message resolve to the same
            // handler class, so that class serves two handler interfaces.
            builder.AddScoped<IHubHandler<AsnEndFillingDto>, AsnEndFillingHandler>();
            builder.AddScoped<IHubHandler<AsnSyncFillingDto>, AsnEndFillingHandler>();
            builder.AddScoped<IHubHandler<AdditiveEndFillingDto>, AdditiveEndFillingHandler>();

            builder.AddScoped<ITaskOutRepository, TaskOutRepository>();
            builder.AddScoped<IOperationRepository, OperationRepository>();
            builder.AddScoped<IAdditiveOperationRepository, AdditiveOperationRepository>();
        }


        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<OperationModel>()
                .ToTable("Operation", "operation");
            // Type and SourceControl are converted to strings when stored and converted back when
            // read.
            builder.Entity<OperationModel>()
                .Property(p => p.Type)
                .HasConversion<string>();
            builder.Entity<OperationModel>()
                .Property(p => p.SourceControl)
                .HasConversion<string>();

            builder.Entity<AdditiveOperationModel>()
                .ToTable("AdditiveOperation", "operation");

            builder.Entity<TaskOutModel>()
                .ToTable("TaskOut", "operation");
            builder.Entity<TaskOutModel>()
                .Property(p => p.Type)
                .HasConversion<string>();

            // FullOperationModel is mapped to a database view, so it is read through that view
            // rather than through a table of its own.
            builder.Entity<FullOperationModel>()
                .ToView("FullOperation", "operation");

            builder.Entity<FullOperationModel>()
                .Property(p => p.Type)
                .HasConversion<string>();

            builder.Entity<FullOperationModel>()
                .Property(p => p.SourceControl)
                .HasConversion<string>();
        }
    }
}
