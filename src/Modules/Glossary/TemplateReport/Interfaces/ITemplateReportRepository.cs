/*
 * Repository contract for TemplateReportModel, adding no members of its own to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.TemplateReport.Models;

namespace Sakura.Modules.Glossary.TemplateReport.Interfaces
{
    public interface ITemplateReportRepository : IAsyncRepository<TemplateReportModel>
    {
    }
}
