using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Velrinex.Core.Utilities
{
    /// <summary>
    /// Reads and rewrites the "HTML Format" (CF_HTML) data that Excel puts on the clipboard when a
    /// range is copied. Normalizing turns Excel's class-based table HTML into a self-contained
    /// table: each row carries its height, each cell its full style inline, and the columns the
    /// widths measured in Excel.
    /// </summary>
    public static class ClipboardHtmlNormalizer
    {
        private const string HtmlFormat = "HTML Format";
        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Attrs = @"(?<attrs>(?:""[^""]*""|'[^']*'|[^'"">])*)";
        private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

        /// <summary>
        /// Returns the HTML document held in the clipboard's "HTML Format", without its CF_HTML
        /// header, or null when the clipboard holds no HTML.
        /// </summary>
        public static string ReadClipboardHtml()
        {
            object data = Clipboard.GetData(HtmlFormat);
            byte[] bytes;
            if (data is string text) bytes = Encoding.UTF8.GetBytes(text);
            else if (data is Stream stream)
            {
                using (var ms = new MemoryStream()) { stream.CopyTo(ms); bytes = ms.ToArray(); }
            }
            else return null;
            return StripHeader(bytes);
        }

        /// <summary>
        /// Turns Excel's clipboard HTML into one table whose rows are
        /// <c>&lt;tr style="height:…"&gt;</c> and whose cells are
        /// <c>&lt;td style="…" rowspan colspan&gt;</c>, with the style sheet's td and class rules
        /// inlined into each cell and the given column widths (points) applied. A width that is
        /// missing or not positive leaves that column as Excel sized it. Returns false when the
        /// HTML holds no table rows.
        /// </summary>
        public static bool TryNormalizeHtml(string html, double[] widthsPt, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrEmpty(html)) return false;
            var rules = StyleRules(html);
            // Style sheets, comments and Excel's conditional layout blocks (<![if …]> … <![endif]>)
            // are not rows of the selection.
            string body = Regex.Replace(html, @"<style\b.*?</style>|<!--.*?-->|<!\[if\b.*?<!\[endif\]>", "", Options);
            var table = Regex.Match(body, @"<table\b" + Attrs + @">(?<body>.*?)(?:</table>|$)", Options);
            if (!table.Success) return false;
            var rows = new StringBuilder();
            var covered = new HashSet<(int, int)>();
            int r = 0;
            foreach (Match row in Regex.Matches(table.Groups["body"].Value, @"<tr\b" + Attrs + @">(?<body>.*?)</tr>", Options))
            {
                rows.Append("<tr style=\"").Append(Encode(Resolve(rules, "tr", row.Groups["attrs"].Value))).Append("\">");
                int c = 0;
                foreach (Match cell in Regex.Matches(row.Groups["body"].Value, @"<(?<tag>t[dh])\b" + Attrs + @">(?<body>.*?)</t[dh]>", Options))
                {
                    // A cell takes the first grid column that no rowspan from an earlier row
                    // covers, so its width is the sum of the columns it really spans.
                    while (covered.Contains((r, c))) c++;
                    string attrs = cell.Groups["attrs"].Value, tag = cell.Groups["tag"].Value.ToLowerInvariant();
                    int rowSpan = Span(attrs, "rowspan"), colSpan = Span(attrs, "colspan");
                    for (int y = r; y < r + rowSpan; y++)
                        for (int x = c; x < c + colSpan; x++) covered.Add((y, x));
                    var style = Resolve(rules, tag, attrs);
                    double width = Width(widthsPt, c, colSpan);
                    if (width > 0) Set(style, "width", Pt(width));
                    rows.Append('<').Append(tag).Append(" style=\"").Append(Encode(style)).Append('"');
                    if (rowSpan > 1) rows.Append(" rowspan=\"").Append(rowSpan).Append('"');
                    if (colSpan > 1) rows.Append(" colspan=\"").Append(colSpan).Append('"');
                    // Excel writes align=right on numbers whose alignment is "general".
                    string align = Attribute(attrs, "align");
                    if (align.Length > 0) rows.Append(" align=\"").Append(WebUtility.HtmlEncode(align)).Append('"');
                    rows.Append('>').Append(InlineClasses(rules, cell.Groups["body"].Value)).Append("</").Append(tag).Append('>');
                    c += colSpan;
                }
                rows.Append("</tr>");
                r++;
            }
            if (r == 0) return false;
            int columns = widthsPt?.Length ?? 0;
            double total = Width(widthsPt, 0, columns);
            var result = new StringBuilder("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse");
            if (total > 0) result.Append(";width:").Append(Pt(total));
            result.Append("\">");
            for (int i = 0; i < columns; i++) result.Append(widthsPt[i] > 0 ? "<col style=\"width:" + Pt(widthsPt[i]) + "\">" : "<col>");
            normalized = result.Append(rows).Append("</table>").ToString();
            return true;
        }

        /// <summary>
        /// Replaces the clipboard's "HTML Format" with the normalized table, as valid CF_HTML, so
        /// that a PowerPoint HTML paste keeps Excel's formatting and column widths. The other
        /// formats on the clipboard are kept. The clipboard is left alone when its HTML holds no
        /// table.
        /// </summary>
        public static void NormalizeClipboardHtmlForPpt(double[] columnWidthsPt)
        {
            string normalized;
            if (!TryNormalizeHtml(ReadClipboardHtml(), columnWidthsPt, out normalized)) return;
            var current = Clipboard.GetDataObject();
            var data = new DataObject();
            foreach (string format in current?.GetFormats(false) ?? new string[0])
            {
                if (format == HtmlFormat) continue;
                // A format that the source cannot render any more is dropped rather than failing
                // the whole rewrite.
                try { object value = current.GetData(format, false); if (value != null) data.SetData(format, false, value); }
                catch (Exception) { }
            }
            data.SetData(HtmlFormat, false, ToCfHtml(normalized));
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// CF_HTML offsets count UTF-8 bytes from the start of the data. The document
        /// (StartHTML..EndHTML) is preferred, as it holds Excel's style sheet; without it the
        /// fragment is used, and without a usable header the text from its first tag.
        /// </summary>
        private static string StripHeader(byte[] bytes)
        {
            string text = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
            int tag = text.IndexOf('<');
            string header = tag < 0 ? text : text.Substring(0, tag);
            int start = Offset(header, "StartHTML"), end = Offset(header, "EndHTML");
            if (start < 0 || end <= start || end > bytes.Length) { start = Offset(header, "StartFragment"); end = Offset(header, "EndFragment"); }
            if (start >= 0 && end > start && end <= bytes.Length) return Encoding.UTF8.GetString(bytes, start, end - start);
            return tag < 0 ? text : text.Substring(tag);
        }

        private static int Offset(string header, string name)
        {
            var m = Regex.Match(header, @"^" + name + @":\s*(?<n>-?\d+)", RegexOptions.Multiline);
            int n;
            return m.Success && int.TryParse(m.Groups["n"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        private static string ToCfHtml(string fragment)
        {
            const string prefix = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><!--StartFragment-->";
            const string suffix = "<!--EndFragment--></body></html>";
            int startHtml = string.Format(CultureInfo.InvariantCulture, Header, 0, 0, 0, 0).Length;
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
            return string.Format(CultureInfo.InvariantCulture, Header, startHtml, endHtml, startFragment, endFragment) + prefix + fragment + suffix;
        }

        /// <summary>
        /// Collects the declarations of every rule in the document's style sheets by selector:
        /// element rules under their name (td, tr), class rules (.xl65, td.xl65) under ".name".
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<string, string>>> StyleRules(string html)
        {
            var rules = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (Match sheet in Regex.Matches(html, @"<style\b[^>]*>(?<css>.*?)</style>", Options))
            {
                string css = Regex.Replace(sheet.Groups["css"].Value, @"<!--|-->|/\*.*?\*/", " ", Options);
                foreach (Match rule in Regex.Matches(css, @"(?<selectors>[^{}]+)\{(?<body>[^}]*)\}", Options))
                    foreach (string selector in rule.Groups["selectors"].Value.Split(','))
                    {
                        var name = Regex.Match(selector.Trim(), @"^(?:(?<tag>[a-z]+)|(?:t[dhr])?(?<cls>\.[\w-]+))$", Options);
                        if (!name.Success) continue;
                        string key = name.Groups["tag"].Success ? name.Groups["tag"].Value : name.Groups["cls"].Value;
                        List<KeyValuePair<string, string>> list;
                        if (!rules.TryGetValue(key, out list)) rules[key] = list = new List<KeyValuePair<string, string>>();
                        list.AddRange(Declarations(rule.Groups["body"].Value));
                    }
            }
            return rules;
        }

        /// <summary>
        /// The cascade for one element: its element rule, then its class rules in the order the
        /// class attribute names them, then its own style attribute.
        /// </summary>
        private static List<KeyValuePair<string, string>> Resolve(Dictionary<string, List<KeyValuePair<string, string>>> rules, string tag, string attrs)
        {
            var style = new List<KeyValuePair<string, string>>();
            var sources = new List<IEnumerable<KeyValuePair<string, string>>>();
            List<KeyValuePair<string, string>> rule;
            if (rules.TryGetValue(tag, out rule)) sources.Add(rule);
            foreach (string cls in Attribute(attrs, "class").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (rules.TryGetValue("." + cls, out rule)) sources.Add(rule);
            sources.Add(Declarations(Attribute(attrs, "style")));
            foreach (var source in sources)
                foreach (var declaration in source) Set(style, declaration.Key, declaration.Value);
            return style;
        }

        /// <summary>
        /// A later declaration replaces an earlier one of the same property, and a shorthand
        /// (border, background, font) also replaces the longhands set before it.
        /// </summary>
        private static void Set(List<KeyValuePair<string, string>> style, string key, string value)
        {
            style.RemoveAll(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(key + "-", StringComparison.OrdinalIgnoreCase));
            style.Add(new KeyValuePair<string, string>(key.ToLowerInvariant(), value));
        }

        /// <summary>
        /// Tags inside a cell (Excel's rich-text &lt;font class=font5&gt;) get their class rules
        /// inlined into their style attribute as well.
        /// </summary>
        private static string InlineClasses(Dictionary<string, List<KeyValuePair<string, string>>> rules, string html)
        {
            return Regex.Replace(html, @"<(?<name>[a-z][\w:]*)\b" + Attrs + ">", m =>
            {
                string attrs = m.Groups["attrs"].Value;
                if (Attribute(attrs, "class").Length == 0) return m.Value;
                string rest = Regex.Replace(attrs, @"(?<![\w:-])(?:class|style)\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", "", Options).TrimEnd();
                return "<" + m.Groups["name"].Value + rest + " style=\"" + Encode(Resolve(rules, "", attrs)) + "\">";
            }, Options);
        }

        private static IEnumerable<KeyValuePair<string, string>> Declarations(string css)
        {
            foreach (Match d in Regex.Matches(css, @"(?<key>[\w-]+)\s*:\s*(?<value>(?:""[^""]*""|'[^']*'|[^;])*)", Options))
                yield return new KeyValuePair<string, string>(d.Groups["key"].Value, d.Groups["value"].Value.Trim());
        }

        private static string Encode(List<KeyValuePair<string, string>> style)
        {
            return WebUtility.HtmlEncode(string.Join(";", style.Select(kv => kv.Key + ":" + kv.Value)));
        }

        private static string Attribute(string attrs, string name)
        {
            return WebUtility.HtmlDecode(Regex.Match(attrs, @"(?<![\w:-])" + name + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", Options).Groups["v"].Value);
        }

        private static int Span(string attrs, string name) { int n; return int.TryParse(Attribute(attrs, name), out n) && n > 0 ? n : 1; }

        /// <summary>
        /// The summed width of columns [first, first + count), or 0 unless every one of them has a
        /// positive width.
        /// </summary>
        private static double Width(double[] widthsPt, int first, int count)
        {
            if (widthsPt == null || count <= 0 || first + count > widthsPt.Length) return 0;
            double sum = 0;
            for (int i = first; i < first + count; i++)
            {
                if (!(widthsPt[i] > 0) || double.IsInfinity(widthsPt[i])) return 0;
                sum += widthsPt[i];
            }
            return sum;
        }

        private static string Pt(double points) { return points.ToString("0.##", CultureInfo.InvariantCulture) + "pt"; }
    }
}
