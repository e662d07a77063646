/*
 * Template report data access over ApplicationContext. All querying and persistence are inherited
 * from the generic EFAsyncRepository, and nothing is added here.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;

namespace Sakura.Modules.Glossary.TemplateReport.Repositories
{
    public class TemplateReportRepository : EFAsyncRepository<TemplateReportModel, ApplicationContext>, ITemplateReportRepository
    {
        public TemplateReportRepository(ApplicationContext context) : base(context)
        {
        }
    }
}
