/*
 * Holds a generated report's bytes together with the content type that describes them.
 */
namespace Sakura.Core.Common.TemplateEngine.Models;

public class ReportResultModel
{
    public byte[] Content { get; set; }
    public string ContentType { get; set; }
}
