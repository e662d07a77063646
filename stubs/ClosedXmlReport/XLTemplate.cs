// Stand-in for the ClosedXML.Report package, which no registry here serves. Built on ClosedXML.
// Only what ReportGenerator calls: XLTemplate(Stream), AddVariable(object), Generate(), SaveAs(Stream), Dispose().
// Template convention (the one the seeded xlsx templates use):
//   {{path}} in a text cell. The first segment of the path names a variable (a public property of the
//   object given to AddVariable: user, data); the next segments, separated by '.' or '/', are property
//   names, dictionary keys or zero-based indexes. Names are case-insensitive, so {{Data.Name}} reads
//   data.Name. A cell that is exactly one {{path}} gets the typed value (number, date, bool, text);
//   any other cell gets its text with each tag replaced. A null on the way gives an empty value; a
//   path that does not resolve is left as written.
//   A row holding {{list.prop}}, where list is a path to a collection ({{Data.EntityName}} when data
//   is a list, {{Data/Operations.AsnName}} for data.Operations), is a list row: it is repeated once
//   per item, with the template row's formatting and height, and prop is read from the item. A list
//   with no items deletes the row. One list per row; rows below move down.
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ClosedXML.Report
{
    public class XLTemplate : IDisposable
    {
        private static readonly Regex Tag = new(@"\{\{\s*(.*?)\s*\}\}", RegexOptions.Compiled);

        private readonly XLWorkbook _workbook;
        private readonly Dictionary<string, object> _variables = new(StringComparer.OrdinalIgnoreCase);

        public XLTemplate(Stream template)
        {
            _workbook = new XLWorkbook(template);
        }

        public void AddVariable(object value)
        {
            foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0)
                {
                    _variables[property.Name] = property.GetValue(value);
                }
            }
        }

        public void Generate()
        {
            foreach (var sheet in _workbook.Worksheets)
            {
                var lastRow = sheet.LastRowUsed();
                if (lastRow == null)
                {
                    continue;
                }

                // Bottom-up, so the rows a list inserts do not move the rows still to be visited.
                for (var rowNumber = lastRow.RowNumber(); rowNumber >= 1; rowNumber--)
                {
                    GenerateRow(sheet, rowNumber);
                }
            }
        }

        public void SaveAs(Stream stream)
        {
            _workbook.SaveAs(stream);
        }

        public void Dispose()
        {
            _workbook.Dispose();
        }

        private void GenerateRow(IXLWorksheet sheet, int rowNumber)
        {
            var cells = TaggedCells(sheet.Row(rowNumber));
            if (cells.Count == 0)
            {
                return;
            }

            var (listPath, list) = FindList(cells);
            if (listPath == null)
            {
                foreach (var cell in cells)
                {
                    Fill(cell, null, null);
                }
                return;
            }

            var items = list.Cast<object>().ToList();
            if (items.Count == 0)
            {
                sheet.Row(rowNumber).Delete();
                return;
            }

            if (items.Count > 1)
            {
                // Inserted above the template row, so ranges that end on it (autofilter, tables) grow.
                sheet.Row(rowNumber).InsertRowsAbove(items.Count - 1);
                var template = sheet.Row(rowNumber + items.Count - 1);
                for (var i = 0; i < items.Count - 1; i++)
                {
                    template.CopyTo(sheet.Row(rowNumber + i));
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                foreach (var cell in TaggedCells(sheet.Row(rowNumber + i)))
                {
                    Fill(cell, listPath, items[i]);
                }
            }
        }

        private static List<IXLCell> TaggedCells(IXLRow row)
        {
            return row.CellsUsed()
                .Where(c => !c.HasFormula && c.Value.IsText && c.Value.GetText().Contains("{{"))
                .ToList();
        }

        // The first tag of the row whose path goes through a collection and then on to a member of
        // its items names the row's list.
        private (string[] Path, IEnumerable List) FindList(List<IXLCell> cells)
        {
            foreach (var cell in cells)
            {
                foreach (Match match in Tag.Matches(cell.Value.GetText()))
                {
                    var segments = Split(match.Groups[1].Value);
                    if (!_variables.TryGetValue(segments[0], out var current))
                    {
                        continue;
                    }

                    for (var i = 1; i < segments.Length && current != null; i++)
                    {
                        if (IsList(current) && !int.TryParse(segments[i], out _))
                        {
                            return (segments[..i], (IEnumerable)current);
                        }
                        if (!Step(current, segments[i], out current))
                        {
                            break;
                        }
                    }
                }
            }
            return (null, null);
        }

        private void Fill(IXLCell cell, string[] listPath, object item)
        {
            var text = cell.Value.GetText();
            var matches = Tag.Matches(text);

            if (matches.Count == 1 && matches[0].Length == text.Length)
            {
                if (Resolve(matches[0].Groups[1].Value, listPath, item, out var value))
                {
                    cell.Value = ToCellValue(value);
                }
                return;
            }

            cell.Value = Tag.Replace(text,
                m => Resolve(m.Groups[1].Value, listPath, item, out var value) ? ToText(value) : m.Value);
        }

        private bool Resolve(string expression, string[] listPath, object item, out object value)
        {
            var segments = Split(expression);
            int next;

            if (listPath != null && segments.Length > listPath.Length &&
                segments.Take(listPath.Length).SequenceEqual(listPath, StringComparer.OrdinalIgnoreCase))
            {
                value = item;
                next = listPath.Length;
            }
            else if (_variables.TryGetValue(segments[0], out value))
            {
                next = 1;
            }
            else
            {
                return false;
            }

            for (; next < segments.Length && value != null; next++)
            {
                if (!Step(value, segments[next], out value))
                {
                    return false;
                }
            }
            return true;
        }

        // One segment further: a dictionary key, an index into a collection or a property.
        private static bool Step(object current, string segment, out object next)
        {
            next = null;

            if (current is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (string.Equals(entry.Key?.ToString(), segment, StringComparison.OrdinalIgnoreCase))
                    {
                        next = entry.Value;
                        return true;
                    }
                }
                return false;
            }

            if (IsList(current) && int.TryParse(segment, out var index))
            {
                // An index past the end reads as empty: lists vary in length.
                next = ((IEnumerable)current).Cast<object>().Skip(index).FirstOrDefault();
                return true;
            }

            var properties = current.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .ToList();
            var property = properties.FirstOrDefault(p => p.Name == segment)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, segment, StringComparison.OrdinalIgnoreCase));
            if (property == null)
            {
                return false;
            }

            next = property.GetValue(current);
            return true;
        }

        private static string[] Split(string expression)
        {
            return expression.Split('.', '/').Select(s => s.Trim()).ToArray();
        }

        private static bool IsList(object value)
        {
            return value is IEnumerable && value is not string && value is not IDictionary;
        }

        private static XLCellValue ToCellValue(object value)
        {
            switch (value)
            {
                case null:
                    return Blank.Value;
                case string text:
                    return text;
                case bool flag:
                    return flag;
                case DateTime dateTime:
                    return dateTime;
                case DateTimeOffset dateTimeOffset:
                    return dateTimeOffset.DateTime;
                case TimeSpan timeSpan:
                    return timeSpan;
                case Enum:
                    return value.ToString();
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return Convert.ToDouble(value);
                default:
                    return ToText(value);
            }
        }

        private static string ToText(object value)
        {
            return value switch
            {
                null => string.Empty,
                DateTimeOffset dateTimeOffset => dateTimeOffset.DateTime.ToString(),
                _ when IsList(value) => string.Join(", ", ((IEnumerable)value).Cast<object>().Select(ToText)),
                _ => value.ToString()
            };
        }
    }
}
