/*
 * Service contract for TemplateReportModel joining IGlossaryService with IGlossarySynchronization.
 */
using Sakura.Modules.Glossary.TemplateReport.Models;

namespace Sakura.Modules.Glossary.TemplateReport.Interfaces
{
    public interface ITemplateReportService : IGlossaryService<TemplateReportModel>, IGlossarySynchronization
    {
    }
}
