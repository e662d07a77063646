using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;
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
}
