/*
 * Renders a stored template with caller data into a downloadable file. Generate loads the template
 * by id and wraps the data with the current user as { user, data }. It then picks a renderer from
 * the template filename's extension: Handlebars for html, ClosedXML.Report for xlsx, MiniWord for
 * docx. Each renderer returns the bytes and the MIME type in a ReportResultModel. For docx, the
 * payload is first flattened by TransformDataToFlatDictionary into slash-separated keys.
 */
using System.Collections;
using System.Net.Mime;
using System.Reflection;
using ClosedXML.Report;
using HandlebarsDotNet;
using MiniSoftware;
using Sakura.Core.Common.TemplateEngine.DTO;
using Sakura.Core.Common.TemplateEngine.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;
using Sakura.Modules.Glossary.TemplateReport.Models;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Core.Common.TemplateEngine;

public class ReportGenerator
{
    private readonly ITemplateReportRepository _templateReportRepository;
    private readonly UserManagerService _userManagerService;

    public ReportGenerator(ITemplateReportRepository templateReportRepository, UserManagerService userManagerService)
    {
        _templateReportRepository = templateReportRepository;
        _userManagerService = userManagerService;
    }

    public async Task<ReportResultModel> Generate(int templateId, object data)
    {
        var templateReport = await _templateReportRepository.GetAsync(templateId);

        if (templateReport == null)
        {
            throw new ObjectNotFoundException();
        }

        var payload = new {
            user = new UserDto(_userManagerService.Current),
            data
        };

        // Only the text after the last dot counts, lowercased, so "Act.HTML" gives "html". A name
        // without a dot yields the whole name.
        var extFilename = templateReport.TemplateFilename.Split(".").Last().ToLower();

        // Any other extension throws ArgumentException.
        return extFilename switch
        {
            "html" => GenerateHtml(templateReport, payload),
            "xlsx" => GenerateXlsx(templateReport, payload),
            "docx" => GenerateDocx(templateReport, payload),
            _ => throw new ArgumentException()
        };
    }

    /// <summary>
    /// The template is compiled on every call. Placeholders resolve against the payload, so they
    /// read user.* or data.*.
    /// </summary>
    private ReportResultModel GenerateHtml(TemplateReportModel templateReport, object data)
    {
        var template = Handlebars.Compile(System.Text.Encoding.UTF8.GetString(templateReport.TemplateContent));//Конвертируем шаблон в строку. Используй Unicode (UTF-8)

        var result = template(data);//Создаем новый документ из шаблона

        return new ReportResultModel { Content = System.Text.Encoding.UTF8.GetBytes(result), ContentType = MediaTypeNames.Text.Html};
    }

    private ReportResultModel GenerateXlsx(TemplateReportModel templateReportModel, object data)
    {
        using MemoryStream templateFile = new(templateReportModel.TemplateContent);

        using var template = new XLTemplate(templateFile);

        // AddVariable must come before Generate, which fills the workbook's tags from the
        // registered payload; SaveAs then writes the filled result.
        template.AddVariable(data);

        template.Generate();

        var stream = new MemoryStream();
        template.SaveAs(stream);
        stream.Seek(0, SeekOrigin.Begin);

        return new ReportResultModel
        {
            Content = stream.ToArray(), ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
    }

    private ReportResultModel GenerateDocx(TemplateReportModel templateReport, object data)
    {
        // MiniWord takes flat tag names, so nested values are reached through path keys built
        // below.
        var values = TransformDataToFlatDictionary(data);

        var stream = new MemoryStream();
        MiniWord.SaveAsByTemplate(stream, templateReport.TemplateContent, values);

        stream.Seek(0, SeekOrigin.Begin);

        return new ReportResultModel
        {
            Content = stream.ToArray(),
            ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
        };
    }

    /// <summary>
    /// Flattens an object's public properties into path keys joined by "/", for example data →
    /// document → Number gives "data/document/Number". Recursion uses each value's runtime type, so
    /// anonymous objects work. Dictionary.Add throws if two paths produce the same key.
    /// </summary>
    private static IDictionary<string, object> TransformDataToFlatDictionary(object data)
    {
        Dictionary<string, object> result = new();

        var type = data.GetType();

        var properties = type.GetProperties();

        foreach (PropertyInfo property in properties)
        {
            // An indexer (Chars, Item) has no value of its own.
            if (property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var val = property.GetValue(data);

            if (val == null)
            {
                // A null property is kept as a null entry rather than dropped, so its tag still
                // exists.
                result.Add(property.Name, null);
                continue;
            }

            if (val is DateTime dateTime)
            {
                // Dates become text in the fixed pattern hour:minute:second day.month.year.
                result.Add(property.Name, dateTime.ToString("HH:mm:ss dd.MM.yyyy"));
            }
            else if (val is DateTimeOffset dateTimeOffset)
            {
                result.Add(property.Name, dateTimeOffset.ToString("HH:mm:ss dd.MM.yyyy"));
            }
            else if (val.GetType().IsValueType || val is string)
            {
                // The string test must come before the IEnumerable branch, since a string is
                // enumerable and would otherwise be split into its characters.
                result.Add(property.Name, val);
            }
            else if (val is IDictionary<string, object> innerDictionary)
            {
                // Dictionary values are copied as they are, not flattened further.
                foreach (var (dname, dval) in innerDictionary)
                {
                    result.Add(property.Name + "/" + dname, dval);
                }
            }
            else if (val is IEnumerable enumerable) // Коллекция
            {
                // The collection is stored whole under its own name, and each item is also
                // flattened under an index. The first operation's Id becomes "operations/0/Id"
                // relative to this level.
                result.Add(property.Name, enumerable);

                var idx = 0;
                foreach (var item in enumerable)
                {
                    // A dictionary item (a row of the free report) gives its entries, one level deep.
                    var innerFlat = item is IDictionary<string, object> row ? row : TransformDataToFlatDictionary(item);
                    foreach (var (name, value) in innerFlat)
                    {
                        result.Add($"{property.Name}/{idx}/{name}", value);
                    }
                    idx++;
                }
            }
            else
            {
                // Any other object is flattened recursively and its keys are prefixed with this
                // property's name.
                var innerFlat = TransformDataToFlatDictionary(val);

                foreach ((string name, object value) in innerFlat)
                {
                    result.Add(property.Name + "/" + name, value);
                }
            }
        }

        return result;
    }
}
