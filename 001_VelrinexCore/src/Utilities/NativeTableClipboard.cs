/*
 * Copies one continuous spreadsheet range to the clipboard as a DrawingML table, packed as a small
 * Open Packaging zip under a custom clipboard format. Prepare records the row count and column
 * widths, copies the range, and passes the clipboard HTML to CreatePackage. CreatePackage wraps
 * the table from CreateTable in a graphic part, next to content-type and relationship parts.
 * CreateTable finds rows and cells with regular expressions and lays them on a grid that expands
 * row and column spans. TextBody, RunProperties and CellProperties turn each cell's inline CSS
 * into runs, borders, fills and anchoring, with lengths converted to points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Velrinex.Core.Utilities
{
    public static class NativeTableClipboard
    {
        /// <summary>
        /// Prepare stores the zip package on the clipboard under this format name.
        /// </summary>
        public const string Format = "Art::Table ClipFormat";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Attrs = @"(?:""[^""]*""|'[^']*'|[^'"">])*";

        public static void Prepare(dynamic range)
        {
            // The row count is taken from the selection here, and CreateTable later requires the
            // copied HTML to have exactly this many rows.
            int rows = range.Rows.Count, columns = range.Columns.Count;
            if ((int)range.Areas.Count != 1) throw new InvalidOperationException("Select one continuous range for a linked table.");
            double[] widths = new double[columns];
            // Columns are indexed from 1. Emu later treats these widths as points to size the
            // table grid.
            for (int i = 0; i < columns; i++) widths[i] = Convert.ToDouble(range.Columns[i + 1].Width);
            // The copy has to happen before the clipboard HTML is read on the next line, or the
            // package would be built from whatever was on the clipboard before.
            range.Copy();
            using (var package = new MemoryStream(CreatePackage(ClipboardHtmlNormalizer.ReadClipboardHtml(), widths, rows)))
                System.Windows.Forms.Clipboard.SetData(Format, package);
        }

        internal static byte[] CreatePackage(string html, double[] widths, int expectedRows)
        {
            var table = CreateTable(html, widths, expectedRows);
            var drawing = new XElement(A + "graphic", new XAttribute(XNamespace.Xmlns + "a", A),
                new XElement(A + "graphicData", new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"), table));
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the archive writes its central directory but
                // keeps the stream open. ToArray after this block therefore returns a complete
                // zip.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    WritePart(zip, "[Content_Types].xml", @"<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types""><Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/><Default Extension=""xml"" ContentType=""application/xml""/><Override PartName=""/clipboard/drawings/drawing1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.drawing+xml""/></Types>");
                    WritePart(zip, "_rels/.rels", @"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships""><Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing"" Target=""clipboard/drawings/drawing1.xml""/></Relationships>");
                    WritePart(zip, "clipboard/drawings/drawing1.xml", drawing.ToString(SaveOptions.DisableFormatting));
                }
                return ms.ToArray();
            }
        }

        private static void WritePart(ZipArchive zip, string name, string xml)
        {
            // Each part is written as UTF-8 without a byte-order mark.
            using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false)))
                writer.Write(xml);
        }

        internal static XElement CreateTable(string html, double[] widths, int expectedRows)
        {
            // A zero, negative, NaN or infinite width fails here, before any HTML is parsed.
            if (widths == null || widths.Length == 0 || widths.Any(w => w <= 0 || double.IsNaN(w) || double.IsInfinity(w)))
                throw new InvalidOperationException("The selected table must have visible, positive-width columns.");
            string normalized;
            if (!ClipboardHtmlNormalizer.TryNormalizeHtml(html, widths, out normalized))
                throw new InvalidOperationException("Could not read Excel's formatted table from the clipboard.");
            // The attribute pattern skips quoted values, so a '>' inside a quoted attribute does
            // not end the tag.
            var rowMatches = Regex.Matches(normalized, @"<tr\b(?<attrs>(?:""[^""]*""|'[^']*'|[^'"">])*)>(?<body>.*?)</tr>", Options);
            // A count mismatch, for example from hidden rows left out of the HTML, is rejected
            // rather than shifting content between rows.
            if (rowMatches.Count != expectedRows || expectedRows == 0) throw new InvalidOperationException("The copied table does not match the selected rows. Check for hidden rows or a changed clipboard.");
            var cells = new Cell[expectedRows, widths.Length];
            for (int r = 0; r < rowMatches.Count; r++)
            {
                int c = 0;
                foreach (Match match in Regex.Matches(rowMatches[r].Groups["body"].Value, @"<t[dh]\b(?<attrs>(?:""[^""]*""|'[^']*'|[^'"">])*)>(?<body>.*?)</t[dh]>", Options))
                {
                    while (c < widths.Length && cells[r, c] != null) c++;
                    string cellAttrs = match.Groups["attrs"].Value;
                    var cell = new Cell
                    {
                        Row = r,
                        Column = c,
                        RowSpan = Span(cellAttrs, "rowspan"), ColumnSpan = Span(cellAttrs, "colspan"),
                        Html = match.Groups["body"].Value,
                        Style = Css(Attribute(cellAttrs, "style"))
                    };
                    // This also catches surplus cells: once c has reached the last column, any
                    // further cell fails the column bound.
                    if (c + cell.ColumnSpan > widths.Length || r + cell.RowSpan > rowMatches.Count) throw new InvalidOperationException("The copied table contains a merge outside the selected range.");
                    string align = Attribute(cellAttrs, "align");
                    // When the CSS gives no alignment, or gives "general", the HTML align
                    // attribute is used, and "left" if that is missing too.
                    if (!cell.Style.ContainsKey("text-align") || cell.Style["text-align"] == "general") cell.Style["text-align"] = string.IsNullOrEmpty(align) ? "left" : align;
                    for (int yy = r; yy < r + cell.RowSpan; yy++)
                        for (int xx = c; xx < c + cell.ColumnSpan; xx++)
                        {
                            // Each grid slot belongs to at most one cell. All slots in a span
                            // point to the same Cell instance.
                            if (cells[yy, xx] != null) throw new InvalidOperationException("Overlapping merged cells in the copied table.");
                            cells[yy, xx] = cell;
                        }
                    c += cell.ColumnSpan;
                }
            }
            // Each grid column gets its width in EMU. For example, 48 pt becomes 609600.
            XElement tbl = new XElement(A + "tbl", new XElement(A + "tblPr"), new XElement(A + "tblGrid", widths.Select(w => new XElement(A + "gridCol", new XAttribute("w", Emu(w))))));
            for (int r = 0; r < rowMatches.Count; r++)
            {
                // The row height falls back to 15 pt. "height:20px" gives 15 pt, which is 190500
                // EMU, and Math.Max keeps at least 1 pt.
                double rowHeight = Points(Get(Css(Attribute(rowMatches[r].Groups["attrs"].Value, "style")), "height", ""), 15);
                var row = new XElement(A + "tr", new XAttribute("h", Emu(Math.Max(1, rowHeight))));
                for (int c = 0; c < widths.Length; c++)
                {
                    var cell = cells[r, c];
                    // An empty slot means a row had too few cells to cover the selected columns.
                    if (cell == null) throw new InvalidOperationException("The copied table is missing cells from the selected range.");
                    var start = r == cell.Row && c == cell.Column;
                    var tc = new XElement(A + "tc");
                    // For a 2x2 merge at (0,0), (0,0) gets gridSpan 2 and rowSpan 2, (0,1) gets
                    // rowSpan 2 and hMerge, (1,0) gets gridSpan 2 and vMerge, and (1,1) gets
                    // hMerge and vMerge.
                    if (c == cell.Column && cell.ColumnSpan > 1) tc.SetAttributeValue("gridSpan", cell.ColumnSpan);
                    if (r == cell.Row && cell.RowSpan > 1) tc.SetAttributeValue("rowSpan", cell.RowSpan);
                    if (c != cell.Column) tc.SetAttributeValue("hMerge", 1);
                    if (r != cell.Row) tc.SetAttributeValue("vMerge", 1);
                    // Only the anchor slot carries the text. Covered slots get an empty body but
                    // the same style, so borders and fill carry on across the merge.
                    tc.Add(TextBody(start ? cell.Html : "", cell.Style));
                    tc.Add(CellProperties(cell.Style));
                    row.Add(tc);
                }
                tbl.Add(row);
            }
            return tbl;
        }

        private static XElement TextBody(string html, Dictionary<string, string> style)
        {
            string a = Get(style, "text-align");
            // Any value other than right, center or justify maps to left.
            string align = a == "right" ? "r" : a == "center" ? "ctr" : a == "justify" ? "just" : "l";
            var tx = new XElement(A + "txBody", new XElement(A + "bodyPr"), new XElement(A + "lstStyle"));
            // Builds a fresh paragraph with the cell's alignment and no bullet, used at the start
            // and after each <br>.
            Func<XElement> p = () => new XElement(A + "p", new XElement(A + "pPr", new XAttribute("algn", align), new XElement(A + "buNone")));
            var paragraph = p(); tx.Add(paragraph);
            // The stack holds the active formatting. Its bottom entry is the cell style, and each
            // recognized opening tag pushes an extended copy.
            var styles = new Stack<Dictionary<string, string>>();
            styles.Push(style);
            // Splits the HTML into comments, tags and text runs, so each token is either skipped,
            // applied as formatting or emitted as text.
            foreach (Match token in Regex.Matches(html, @"<!--.*?-->|<[^>]*>|[^<]+", Options))
            {
                string text = token.Value;
                if (text.StartsWith("<!--")) continue;
                if (Regex.IsMatch(text, @"^<br\b", Options)) { paragraph = p(); tx.Add(paragraph); continue; }
                if (text.StartsWith("<"))
                {
                    // Only these inline formatting tags change the style. Other tags are ignored,
                    // but the text inside them is still emitted.
                    var tag = Regex.Match(text, @"^<(?<close>/)?(?<name>font|span|b|strong|i|em|u|s|sup|sub)\b(?<attrs>.*?)/?>$", Options);
                    if (!tag.Success) continue;
                    // A closing tag pops only while more than the cell style is on the stack, so
                    // unmatched closers cannot remove the cell's own formatting.
                    if (tag.Groups["close"].Success) { if (styles.Count > 1) styles.Pop(); continue; }
                    // Copies the current style so the new tag inherits outer formatting. Popping
                    // later restores the outer style unchanged.
                    var merged = new Dictionary<string, string>(styles.Peek(), StringComparer.OrdinalIgnoreCase);
                    string attrs = tag.Groups["attrs"].Value, name = tag.Groups["name"].Value.ToLowerInvariant();
                    foreach (var kv in Css(Attribute(attrs, "style"))) merged[kv.Key] = kv.Value;
                    if (name == "b" || name == "strong") merged["font-weight"] = "bold";
                    if (name == "i" || name == "em") merged["font-style"] = "italic";
                    if (name == "u") merged["text-decoration"] = "underline";
                    if (name == "s") merged["text-decoration"] = "line-through";
                    if (name == "sup" || name == "sub") merged["baseline"] = name;
                    string color = Attribute(attrs, "color");
                    if (color.Length > 0) merged["color"] = color;
                    string face = Attribute(attrs, "face");
                    if (face.Length > 0) merged["font-family"] = face;
                    styles.Push(merged);
                }
                else
                {
                    // Whitespace is collapsed before entity decoding, so a non-breaking space
                    // written as &nbsp; stays in the text.
                    string value = WebUtility.HtmlDecode(Regex.Replace(text, @"[\r\n\t ]+", " "));
                    // Decoded text that ends up empty adds no run. A lone space is kept as a run.
                    if (value.Length > 0) paragraph.Add(new XElement(A + "r", RunProperties(styles.Peek()), new XElement(A + "t", value)));
                }
            }
            // Each paragraph's end mark uses the cell style, not the formatting of its last run.
            foreach (var p2 in tx.Elements(A + "p"))
            {
                var endMark = RunProperties(style);
                endMark.Name = A + "endParaRPr";
                p2.Add(endMark);
            }
            return tx;
        }
        private static XElement RunProperties(Dictionary<string, string> style)
        {
            string weight = Get(style, "font-weight");
            string decoration = Get(style, "text-decoration");
            // Takes the first font in the list and strips its quotes. "'Calibri', sans-serif"
            // gives Calibri, and a missing family gives Arial.
            var family = Regex.Match(Get(style, "font-family", "Arial"), @"^\s*(?:""(?<v>[^""]+)""|'(?<v>[^']+)'|(?<v>[^,]+))");
            // Size is in hundredths of a point: the 11 pt default gives 1100 and "14px" gives
            // 1050. Bold comes from "bold" or a numeric weight of 600 or more.
            var rPr = new XElement(A + "rPr", new XAttribute("sz", (int)Math.Round(Points(Get(style, "font-size"), 11) * 100)), new XAttribute("b", weight == "bold" || Number(weight, 400) >= 600 ? 1 : 0), new XAttribute("i", Get(style, "font-style") == "italic" ? 1 : 0), new XAttribute("u", decoration.Contains("underline") ? "sng" : "none"), new XAttribute("strike", decoration.Contains("line-through") ? "sngStrike" : "noStrike"), Fill(Get(style, "color", "black")), new XElement(A + "latin", new XAttribute("typeface", family.Groups["v"].Value.Trim())), new XElement(A + "ea", new XAttribute("typeface", family.Groups["v"].Value.Trim())), new XElement(A + "cs", new XAttribute("typeface", family.Groups["v"].Value.Trim())));
            // DrawingML baseline is in thousandths of a percent, so superscript is raised 30% and
            // subscript lowered 25%.
            if (Get(style, "baseline") == "sup") rPr.SetAttributeValue("baseline", 30000);
            if (Get(style, "baseline") == "sub") rPr.SetAttributeValue("baseline", -25000);
            return rPr;
        }
        private static XElement CellProperties(Dictionary<string, string> style)
        {
            string v = Get(style, "vertical-align", "bottom");
            // 12700 EMU is 1 pt of left and right padding, with no top or bottom padding. Vertical
            // alignment defaults to bottom.
            var p = new XElement(A + "tcPr", new XAttribute("marL", 12700), new XAttribute("marR", 12700), new XAttribute("marT", 0), new XAttribute("marB", 0), new XAttribute("anchor", v == "middle" ? "ctr" : v == "top" ? "t" : "b"));
            string[] names = { "left", "right", "top", "bottom" }, elems = { "lnL", "lnR", "lnT", "lnB" };
            for (int i = 0; i < 4; i++)
            {
                // A per-side border such as border-left takes precedence over the border
                // shorthand. If neither is present, the side is none.
                string border = Get(style, "border-" + names[i], Get(style, "border", "none"));
                var line = new XElement(A + elems[i]);
                if (border == "none" || border == "hidden" || border.Length == 0) line.Add(new XElement(A + "noFill"));
                else
                {
                    // The value is read as width, style, color in that order. ".5pt solid black"
                    // gives 6350 EMU, and a width such as "thin" falls back to 0.5 pt.
                    var parts = Regex.Split(border.Trim(), @"\s+"); double width = Points(parts[0], .5); string dash = parts.Length > 1 ? parts[1] : "solid", color = parts.Length > 2 ? parts[2] : "black";
                    line.SetAttributeValue("w", Emu(width));
                    line.SetAttributeValue("cmpd", dash == "double" ? "dbl" : "sng");
                    line.Add(Fill(color), new XElement(A + "prstDash", new XAttribute("val", dash == "dashed" ? "dash" : dash == "dotted" ? "sysDot" : "solid")));
                }
                p.Add(line);
            }
            // background-color takes precedence over background, and if neither is present the
            // cell has no fill.
            p.Add(Fill(Get(style, "background-color", Get(style, "background", "transparent"))));
            return p;
        }
        private static XElement Fill(string color)
        {
            if (string.IsNullOrWhiteSpace(color) || color == "transparent" || color == "none") return new XElement(A + "noFill");
            var c = ColorTranslator.FromHtml(color);
            // Alpha is dropped and the color is written as RRGGBB hex: "#FF0000" gives FF0000.
            return new XElement(A + "solidFill", new XElement(A + "srgbClr", new XAttribute("val", c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"))));
        }
        private static Dictionary<string, string> Css(string css)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Quoted values may contain semicolons. A repeated key keeps its last value, and keys
            // are case-insensitive.
            foreach (Match declaration in Regex.Matches(css, @"(?<key>[\w-]+)\s*:\s*(?<value>(?:""[^""]*""|'[^']*'|[^;])*)", Options)) d[declaration.Groups["key"].Value] = declaration.Groups["value"].Value.Trim();
            return d;
        }
        private static string Attribute(string attrs, string name)
        {
            // The lookbehind stops a match inside a longer name, so asking for "align" does not
            // match "valign". A missing attribute gives an empty string, and entities in the value
            // are decoded.
            return WebUtility.HtmlDecode(Regex.Match(attrs, @"(?<![\w:-])" + name + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", Options).Groups["v"].Value);
        }
        /// <summary>
        /// Anything other than a positive integer, such as "0" or "abc", counts as a span of 1.
        /// </summary>
        private static int Span(string attrs, string name) { int n; return int.TryParse(Attribute(attrs, name), out n) && n > 0 ? n : 1; }
        private static string Get(Dictionary<string, string> style, string key, string fallback = "") { string value; return style.TryGetValue(key, out value) ? value : fallback; }
        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same way under any system locale.
        /// </summary>
        private static double Number(string value, double fallback) { double n; return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : fallback; }
        private static double Points(string value, double fallback)
        {
            // Only a leading unsigned number is read. px is converted at 72/96 ("20px" gives 15
            // pt), in at 72, and cm and mm through 2.54 cm per inch. No unit means points.
            var m = Regex.Match(value ?? "", @"^\s*(?<n>[\d.]+)(?<unit>pt|px|in|cm|mm)?", Options); if (!m.Success) return fallback;
            double n = Number(m.Groups["n"].Value, fallback);
            switch (m.Groups["unit"].Value.ToLowerInvariant()) { case "px": return n * 72.0 / 96.0; case "in": return n * 72.0; case "cm": return n * 72.0 / 2.54; case "mm": return n * 72.0 / 25.4; default: return n; }
        }
        /// <summary>
        /// One point is 12700 EMU, rounded to the nearest whole EMU.
        /// </summary>
        private static long Emu(double points) { return (long)Math.Round(points * 12700.0); }

        /// <summary>
        /// Row and Column give the top-left anchor of the cell's span. The Html body is emitted
        /// only at that anchor.
        /// </summary>
        private sealed class Cell
        {
            public int Row;
            public int Column;
            public int RowSpan;
            public int ColumnSpan;
            public string Html;
            public Dictionary<string, string> Style;
        }
    }
}
