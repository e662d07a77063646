using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Document.Repositories;
using Sakura.Modules.Document.Services;

namespace Sakura.Modules.Document;

public class DocumentModule : IModule
{
    /// <summary>
    /// Scoped lifetime gives one instance of each service per request.
    /// </summary>
    public void RegisterModule(IServiceCollection builder)
    {
        builder.AddScoped<IFillingDocumentService, FillingDocumentService>();

        builder.AddScoped<IDocumentRepository, DocumentRepository>();
    }

    /// <summary>
    /// Documents and their links to operations live in the operation schema; Data is a json
    /// column, read and written with Newtonsoft like the API, so its values come back as plain
    /// values and JObjects that the API and the templates print.
    /// </summary>
    public void SetupContext(ModelBuilder builder)
    {
        builder.Entity<DocumentModel>().ToTable("Document", "operation");
        builder.Entity<DocumentModel>().Property(u => u.Data).HasColumnType("json")
            .HasConversion(
                v => JsonConvert.SerializeObject(v),
                v => JsonConvert.DeserializeObject<Dictionary<string, object>>(v),
                new ValueComparer<Dictionary<string, object>>(
                    (a, b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b),
                    v => JsonConvert.SerializeObject(v).GetHashCode(),
                    v => JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(v))));
        builder.Entity<DocumentModel>()
            .HasMany(u => u.Operations)
            .WithMany(u => u.Documents)
            .UsingEntity<DocumentOperationModel>(
                r => r.HasOne(u => u.Operation).WithMany().HasForeignKey(u => u.OperationId),
                l => l.HasOne(u => u.Document).WithMany().HasForeignKey(u => u.DocumentId),
                j => j.ToTable("DocumentOperation", "operation").HasKey(u => new { u.DocumentId, u.OperationId }));
    }
}
