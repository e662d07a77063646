/*
 * Carries a template report across the API, with the binary template held as a Base64 string. The
 * model constructor encodes the bytes and ToModel decodes them back, copying every other field one
 * to one.
 */
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Glossary.TemplateReport.Dto
{
    public class TemplateReportWithBase64ContentDto
    {
        public int Id { get; set; }

        public string? Name { get; set; }

        public string? Description { get; set; }

        public string TemplateFilename { get; set; }

        public string TemplateContent { get; set; }

        public ResourceType Resource { get; set; }

        public bool IsActual { get; set; }

        public string? Script { get; set; }
        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Deleted { get; set; }

        public TemplateReportWithBase64ContentDto()
        {
        }

        public TemplateReportWithBase64ContentDto(TemplateReportModel templateReport)
        {
            Id = templateReport.Id;
            Name = templateReport.Name;
            Description = templateReport.Description;
            TemplateFilename = templateReport.TemplateFilename;
            // Convert.ToBase64String throws on a null array, so the model must carry content. For
            // example, bytes 0x41 0x42 become "QUI=".
            TemplateContent = Convert.ToBase64String(templateReport.TemplateContent);
            Resource = templateReport.Resource;
            IsActual = templateReport.IsActual;
            Script = templateReport.Script;
            Created = templateReport.Created;
            Deleted = templateReport.Deleted;
        }

        /// <summary>
        /// Fields the DTO lacks, such as ExternalId and Synchronized, keep their defaults on the
        /// new model. This is why CreateAsync leaves Synchronized null for API-created items. An
        /// invalid Base64 string throws FormatException here.
        /// </summary>
        public TemplateReportModel ToModel()
        {
            return new TemplateReportModel()
            {
                Id = Id,
                Name = Name,
                Description = Description,
                TemplateFilename = TemplateFilename,
                TemplateContent = Convert.FromBase64String(TemplateContent),
                Resource = Resource,
                IsActual = IsActual,
                Script = Script,
                Created = Created,
                Deleted = Deleted
            };
        }
    }
}
