// Stand-in for the MiniWord package (namespace MiniSoftware), which no registry here serves. Built on
// DocumentFormat.OpenXml. Only what ReportGenerator calls: MiniWord.SaveAsByTemplate(Stream, byte[],
// IDictionary<string, object>), where the keys are flat slash paths ("user/Name", "data/document/Number",
// "data/operations/0/Id", and "data/operations" holding the list itself).
// Template convention:
//   {{key}} in the body, headers and footers is replaced with the value's text (null gives empty, a
//   collection its items joined by ", "). Keys are case-sensitive; an unknown key is left as written.
//   Word may split a tag over several runs, so a paragraph's runs are read as one text; the
//   replacement takes the formatting of the run where the tag starts.
//   A table row holding {{list.prop}}, where values["list"] is a collection, is repeated once per
//   item, and in copy i the tag reads values["list/i/prop"] ({{data/operations.AsnName}} reads
//   "data/operations/0/AsnName", then ".../1/AsnName"...). A list with no items removes the row.
using System.Collections;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MiniSoftware
{
    public static class MiniWord
    {
        private static readonly Regex Tag = new(@"\{\{\s*(.*?)\s*\}\}", RegexOptions.Compiled);

        public static void SaveAsByTemplate(Stream output, byte[] template, IDictionary<string, object> values)
        {
            using var buffer = new MemoryStream();
            buffer.Write(template, 0, template.Length);

            // Disposing the package writes the changed parts back into the buffer.
            using (var document = WordprocessingDocument.Open(buffer, true))
            {
                var main = document.MainDocumentPart;
                Render(main.Document.Body, values);
                foreach (var header in main.HeaderParts)
                {
                    Render(header.Header, values);
                }
                foreach (var footer in main.FooterParts)
                {
                    Render(footer.Footer, values);
                }
            }

            buffer.Position = 0;
            buffer.CopyTo(output);
        }

        private static void Render(OpenXmlElement root, IDictionary<string, object> values)
        {
            foreach (var row in root.Descendants<TableRow>().ToList())
            {
                var listKey = FindListKey(row, values);
                if (listKey == null)
                {
                    continue;
                }

                var count = ((IEnumerable)values[listKey]).Cast<object>().Count();
                for (var i = 0; i < count; i++)
                {
                    var copy = (TableRow)row.CloneNode(true);
                    var itemKey = $"{listKey}/{i}/";
                    foreach (var paragraph in copy.Descendants<Paragraph>().ToList())
                    {
                        Replace(paragraph, key =>
                        {
                            var flatKey = key.StartsWith(listKey + ".") ? itemKey + key[(listKey.Length + 1)..] : key;
                            return values.TryGetValue(flatKey, out var value) ? ToText(value) : null;
                        });
                    }
                    row.InsertBeforeSelf(copy);
                }
                row.Remove();
            }

            foreach (var paragraph in root.Descendants<Paragraph>().ToList())
            {
                Replace(paragraph, key => values.TryGetValue(key, out var value) ? ToText(value) : null);
            }
        }

        // The list of the first {{list.prop}} tag in the row, if any.
        private static string FindListKey(TableRow row, IDictionary<string, object> values)
        {
            foreach (var paragraph in row.Descendants<Paragraph>())
            {
                foreach (Match match in Tag.Matches(string.Concat(OwnTexts(paragraph).Select(t => t.Text))))
                {
                    var key = match.Groups[1].Value;
                    if (values.ContainsKey(key))
                    {
                        continue;
                    }

                    for (var dot = key.IndexOf('.'); dot > 0; dot = key.IndexOf('.', dot + 1))
                    {
                        if (values.TryGetValue(key[..dot], out var value) && IsList(value))
                        {
                            return key[..dot];
                        }
                    }
                }
            }
            return null;
        }

        // Replaces the tags of one paragraph; resolve gives null for a key it does not know.
        private static void Replace(Paragraph paragraph, Func<string, string> resolve)
        {
            var texts = OwnTexts(paragraph).ToList();
            var whole = string.Concat(texts.Select(t => t.Text));
            if (!whole.Contains("{{"))
            {
                return;
            }

            var matches = Tag.Matches(whole);

            // From the last tag back, so the positions of the earlier ones still hold.
            for (var m = matches.Count - 1; m >= 0; m--)
            {
                var replacement = resolve(matches[m].Groups[1].Value);
                if (replacement == null)
                {
                    continue;
                }

                var index = 0;
                var position = 0;
                while (position + texts[index].Text.Length <= matches[m].Index)
                {
                    position += texts[index].Text.Length;
                    index++;
                }

                // The text where the tag starts takes the value; the tag's rest is cut from the next ones.
                var first = texts[index];
                var start = matches[m].Index - position;
                var remaining = matches[m].Length;
                var taken = Math.Min(remaining, first.Text.Length - start);
                first.Text = first.Text[..start] + replacement + first.Text[(start + taken)..];
                first.Space = SpaceProcessingModeValues.Preserve;
                remaining -= taken;

                while (remaining > 0)
                {
                    var text = texts[++index];
                    taken = Math.Min(remaining, text.Text.Length);
                    text.Text = text.Text[taken..];
                    remaining -= taken;
                }
            }
        }

        // The paragraph's own texts, not those of paragraphs nested in it (text boxes).
        private static IEnumerable<Text> OwnTexts(Paragraph paragraph)
        {
            return paragraph.Descendants<Text>().Where(t => t.Ancestors<Paragraph>().First() == paragraph);
        }

        private static bool IsList(object value)
        {
            return value is IEnumerable && value is not string && value is not IDictionary;
        }

        private static string ToText(object value)
        {
            return value switch
            {
                null => string.Empty,
                _ when IsList(value) => string.Join(", ", ((IEnumerable)value).Cast<object>().Select(ToText)),
                _ => value.ToString()
            };
        }
    }
}
