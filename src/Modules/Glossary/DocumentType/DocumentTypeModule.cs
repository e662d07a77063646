/*
 * Registers the document type service and repository as scoped dependencies and tells EF how
 * DocumentTypeModel is stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Core;
using Sakura.Modules.Glossary.DocumentType;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Glossary.DocumentType.Repositories;
using Sakura.Modules.Glossary.DocumentType.Services;
using ApplicationContext = Sakura.Core.ApplicationContext;


namespace Sakura.Modules.Glossary.DocumentType
{
    public class DocumentTypeModule : IModule
    {
        public void RegisterModule(IServiceCollection builder)
        {
            builder.AddScoped<IDocumentTypeService, DocumentTypeService>();
            builder.AddScoped<IDocumentTypeRepository, DocumentTypeRepository>();
        }

        /// <summary>
        /// Like the other glossaries: soft-deleted rows hidden, Layout and Attributes as json.
        /// </summary>
        public void SetupContext(ModelBuilder builder)
        {
            builder.Entity<DocumentTypeModel>().ToTable("DocumentType", "glossary");
            // DeleteAsync only stamps Deleted, so this filter is what removes deleted types from
            // every query that does not bypass it.
            builder.Entity<DocumentTypeModel>().HasQueryFilter(u => u.Deleted == null);
            // Layout is a nested object holding a list of items, and Attributes is an array, so
            // each one is kept in a single column instead of separate tables.
            builder.Entity<DocumentTypeModel>().Property(u => u.Layout).HasColumnType("json");
            builder.Entity<DocumentTypeModel>().Property(u => u.Attributes).HasColumnType("json");
        }
    }
}
