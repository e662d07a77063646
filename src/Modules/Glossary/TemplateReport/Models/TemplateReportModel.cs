/*
 * Stored template report: the template file name and raw bytes, an optional name, description and
 * script, and the ResourceType it applies to, on top of the shared glossary fields.
 */
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Glossary.TemplateReport.Models
{
    public class TemplateReportModel : GlossaryModel
    {
        public string? Name { get; set; }

        public string? Description { get; set; }

        public string TemplateFilename { get; set; }

        public byte[] TemplateContent { get; set; }

        public ResourceType Resource { get; set; }

        public string? Script { get; set; }
    }
}
