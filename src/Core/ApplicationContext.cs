/*
 * EF Core context for the application tables, built from injected options so the provider and
 * connection are chosen at registration. Shared entity mapping comes from SetupSakuraContext, and
 * two verification entities are then placed in named tables in the archive and operation schemas.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Models;
using Sakura.Modules;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.TemplateReport.Models;

namespace Sakura.Core
{
    public class ApplicationContext : DbContext
    {
        public DbSet<UserModel> Users { get; set; }
        public DbSet<EventModel> Events { get; set; }
        public DbSet<TemplateReportModel> TemplateReports { get; set; }
        public DbSet<OperationVerificationModel> OperationVerification { get; set; }

        public ApplicationContext(DbContextOptions<ApplicationContext> options)
            : base(options)
        {
            // Queries return untracked entities by default, so changes to loaded objects are not
            // saved unless they are attached or updated explicitly.
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.SetupSakuraContext();

            modelBuilder.Entity<VerificationProtocolModel>().ToTable("VerificationProtocols", "archive");
            modelBuilder.Entity<OperationVerificationModel>().ToTable("OperationVerification", "operation");
        }
    }
}
