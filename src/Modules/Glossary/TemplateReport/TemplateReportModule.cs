/*
 * Registers the template report service and repository as scoped dependencies. It maps
 * TemplateReportModel to the TemplateReport table in the glossary schema, with a global filter
 * that hides soft-deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Modules.Glossary.TemplateReport.Repositories;
using Sakura.Modules.Glossary.TemplateReport.Services;
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Glossary.TemplateReport
{
    public class TemplateReportModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<ITemplateReportService, TemplateReportService>();
            builder.AddScoped<ITemplateReportRepository, TemplateReportRepository>();
        }


        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<TemplateReportModel>().ToTable("TemplateReport", "glossary");
            builder.Entity<TemplateReportModel>().HasQueryFilter(u => u.Deleted == null);

            // Resource is stored as the enum member's name, so reordering ResourceType members is
            // harmless. Renaming a member leaves existing rows with text that no longer maps to
            // any value.
            builder.Entity<TemplateReportModel>().Property(p => p.Resource).HasConversion<string>();
        }
    }
}
