// Stand-in for the Office object model (host code, not project code): one in-process clipboard shared by the stand-in applications.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;

namespace Microsoft.Office
{
    public enum ClipboardKind { Empty, Cells, Picture, Object, Text }

    /// <summary>
    /// The clipboard of the stand-in applications (Excel → PowerPoint works in one process).
    /// Cells copied in Excel are also put on the system clipboard as text and CF_HTML "HTML Format",
    /// and pictures as a bitmap, when a clipboard is reachable (Xvfb); failures there are ignored.
    /// </summary>
    public static class StandInClipboard
    {
        public static ClipboardKind Kind { get; private set; }
        /// <summary>The copied cells (Excel Range.Copy).</summary>
        internal static CellSnapshot Cells { get; private set; }
        /// <summary>The copied picture (CopyPicture), or a chart's picture.</summary>
        public static Image Image { get; private set; }
        /// <summary>Same as Image.</summary>
        public static Image Picture => Image;
        /// <summary>What was copied: a Range, ChartObject, Shape, ...</summary>
        public static object Source { get; private set; }
        /// <summary>Text form (tab-separated for cells).</summary>
        public static string Text { get; private set; }
        /// <summary>The copied cells' values (object[,] from 1), for pastes into other applications.</summary>
        public static object[,] Values => Cells?.Values();
        /// <summary>The HTML table of copied cells.</summary>
        public static string Html { get; private set; }

        public static void Clear()
        {
            Kind = ClipboardKind.Empty; Cells = null; Image = null; Source = null; Text = null; Html = null;
        }

        internal static void SetCells(CellSnapshot snap, Range source)
        {
            Clear();
            Kind = ClipboardKind.Cells; Cells = snap; Source = source;
            Text = snap.TabText();
            Html = snap.HtmlTable();
            PutOnSystemClipboard(Text, Html, null);
        }

        /// <summary>A picture of a range, chart or shape.</summary>
        public static void SetPicture(Image image, object source)
        {
            Clear();
            Kind = ClipboardKind.Picture; Image = image; Source = source;
            PutOnSystemClipboard(null, null, image);
        }

        /// <summary>An object (a chart or shape) with its picture.</summary>
        public static void SetObject(object source, Image picture)
        {
            Clear();
            // Unlike Excel, where a copied chart or shape also reaches the system clipboard, this
            // stub keeps the object in process only and never calls PutOnSystemClipboard for it.
            Kind = ClipboardKind.Object; Source = source; Image = picture;
        }

        public static void SetText(string text)
        {
            Clear();
            Kind = ClipboardKind.Text; Text = text;
        }

        /// <summary>A white bitmap of the given size (the stand-in renders nothing).</summary>
        public static Image BlankImage(int width, int height)
        {
            var bmp = new Bitmap(Math.Max(1, Math.Min(width, 4000)), Math.Max(1, Math.Min(height, 4000)));
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
            return bmp;
        }

        /// <summary>Builds the CF_HTML envelope (Version/StartHTML/EndHTML/StartFragment/EndFragment) around a fragment.</summary>
        public static string CfHtml(string fragment)
        {
            const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
            string pre = "<html><body>\r\n<!--StartFragment-->";
            string post = "<!--EndFragment-->\r\n</body></html>";
            int headerLen = string.Format(header, 0, 0, 0, 0).Length;
            int startHtml = headerLen;
            int startFrag = startHtml + Encoding.UTF8.GetByteCount(pre);
            int endFrag = startFrag + Encoding.UTF8.GetByteCount(fragment);
            int endHtml = endFrag + Encoding.UTF8.GetByteCount(post);
            return string.Format(header, startHtml, endHtml, startFrag, endFrag) + pre + fragment + post;
        }

        private static void PutOnSystemClipboard(string text, string html, Image image)
        {
            try
            {
                var t = new Thread(() =>
                {
                    try
                    {
                        var data = new System.Windows.Forms.DataObject();
                        if (text != null) data.SetData(System.Windows.Forms.DataFormats.UnicodeText, text);
                        if (text != null) data.SetData(System.Windows.Forms.DataFormats.Text, text);
                        if (html != null) data.SetData(System.Windows.Forms.DataFormats.Html, CfHtml(html));
                        if (image != null) data.SetData(System.Windows.Forms.DataFormats.Bitmap, image);
                        System.Windows.Forms.Clipboard.SetDataObject(data, true);
                    }
                    catch (Exception) { }
                });
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join(3000);
            }
            catch (Exception) { }
        }
    }

    /// <summary>A copy of a block of cells, with the column widths and row heights.</summary>
    internal sealed class CellSnapshot
    {
        public int Rows, Cols, SourceRow, SourceCol;
        public CellData[,] Data;
        public double[] Widths, Heights;

        public static CellSnapshot Take(Range range)
        {
            var a = range.First;
            // A copy larger than 100000 rows or 1000 columns is cut to that size here. Excel
            // copies the whole range.
            var s = new CellSnapshot { Rows = Math.Min(a.Rows, 100000), Cols = Math.Min(a.Cols, 1000), SourceRow = a.R1, SourceCol = a.C1 };
            s.Data = new CellData[s.Rows, s.Cols];
            foreach (var p in range.Sheet.StoredPositionsIn(new Rect(a.R1, a.C1, a.R1 + s.Rows - 1, a.C1 + s.Cols - 1)))
                s.Data[p.r - a.R1, p.c - a.C1] = range.Sheet.GetCell(p.r, p.c, false).Clone();
            s.Widths = Enumerable.Range(a.C1, s.Cols).Select(c => range.Sheet.ColumnWidthOf(c)).ToArray();
            s.Heights = Enumerable.Range(a.R1, s.Rows).Select(r => range.Sheet.RowHeightOf(r)).ToArray();
            return s;
        }

        public object[,] Values()
        {
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { Rows, Cols }, new[] { 1, 1 });
            for (int r = 0; r < Rows; r++) for (int c = 0; c < Cols; c++) arr[r + 1, c + 1] = Data[r, c]?.Value;
            return arr;
        }

        private string Shown(int r, int c) => Data[r, c] == null ? "" : Format.Display(Data[r, c].Value, Data[r, c].NumberFormat);

        public string TabText()
        {
            var sb = new StringBuilder();
            for (int r = 0; r < Rows; r++)
                sb.Append(string.Join("\t", Enumerable.Range(0, Cols).Select(c => Shown(r, c)))).Append("\r\n");
            return sb.ToString();
        }

        public string HtmlTable()
        {
            var sb = new StringBuilder("<table>");
            for (int r = 0; r < Rows; r++)
            {
                sb.Append("<tr height=").Append(((int)Math.Round(Heights[r] * 4 / 3)).ToString(CultureInfo.InvariantCulture)).Append('>');
                for (int c = 0; c < Cols; c++)
                {
                    var d = Data[r, c] ?? Worksheet.EmptyCell;
                    var style = new StringBuilder();
                    if (d.Bold) style.Append("font-weight:700;");
                    if (d.Italic) style.Append("font-style:italic;");
                    style.Append("font-size:").Append(d.FontSize.ToString(CultureInfo.InvariantCulture)).Append("pt;");
                    style.Append("color:").Append(Css(d.FontColor)).Append(';');
                    if (d.Pattern != (int)XlPattern.xlPatternNone) style.Append("background:").Append(Css(d.FillColor)).Append(';');
                    if (d.HAlign == (int)XlHAlign.xlHAlignRight || (d.HAlign == (int)XlHAlign.xlHAlignGeneral && d.Value is double)) style.Append("text-align:right;");
                    else if (d.HAlign == (int)XlHAlign.xlHAlignCenter) style.Append("text-align:center;");
                    sb.Append("<td width=").Append(((int)Math.Round(Widths[c] * 48.0 / 8.43 * 4 / 3)).ToString(CultureInfo.InvariantCulture))
                      .Append(" style=\"").Append(style).Append("\">").Append(WebUtility.HtmlEncode(Shown(r, c))).Append("</td>");
                }
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }

        private static string Css(double ole)
        {
            int v = (int)ole;
            return "#" + (v & 255).ToString("X2") + ((v >> 8) & 255).ToString("X2") + ((v >> 16) & 255).ToString("X2");
        }

        /// <summary>Pastes into dest's top-left cell (transposed if asked) and raises SheetChange.</summary>
        public void PasteInto(Range dest, XlPasteType type, XlPasteSpecialOperation op, bool skipBlanks, bool transpose)
        {
            var ws = dest.Sheet;
            int r0 = dest.First.R1, c0 = dest.First.C1;
            int outRows = transpose ? Cols : Rows, outCols = transpose ? Rows : Cols;
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                {
                    var src = Data[r, c];
                    if (skipBlanks && (src == null || !src.HasContent) && type != XlPasteType.xlPasteFormats) continue;
                    int tr = r0 + (transpose ? c : r), tc = c0 + (transpose ? r : c);
                    var s = src ?? new CellData();
                    if (type == XlPasteType.xlPasteColumnWidths) continue;
                    var d = ws.GetCell(tr, tc, true);
                    bool values = type != XlPasteType.xlPasteFormats && type != XlPasteType.xlPasteComments && type != XlPasteType.xlPasteValidation;
                    bool formats = type == XlPasteType.xlPasteAll || type == XlPasteType.xlPasteFormats || type == XlPasteType.xlPasteAllExceptBorders
                                   || type == XlPasteType.xlPasteAllUsingSourceTheme || type == XlPasteType.xlPasteAllMergingConditionalFormats;
                    bool numberFormats = formats || type == XlPasteType.xlPasteValuesAndNumberFormats || type == XlPasteType.xlPasteFormulasAndNumberFormats;
                    if (formats)
                    {
                        var borders = d.Borders;
                        d.CopyFormatsFrom(s);
                        if (type == XlPasteType.xlPasteAllExceptBorders) d.Borders = borders;
                    }
                    else if (numberFormats) d.NumberFormat = s.NumberFormat;
                    if (type == XlPasteType.xlPasteAll || type == XlPasteType.xlPasteComments || type == XlPasteType.xlPasteAllExceptBorders)
                        d.Comment = s.Comment == null ? null : new CommentData { Text = s.Comment.Text, Author = s.Comment.Author, Visible = s.Comment.Visible };
                    if (!values) continue;
                    bool keepFormula = type != XlPasteType.xlPasteValues && type != XlPasteType.xlPasteValuesAndNumberFormats;
                    // With an operation, this stub stores a plain number and clears any
                    // destination formula. Excel instead combines a formula cell with the pasted
                    // number into a new formula.
                    if (op != XlPasteSpecialOperation.xlPasteSpecialOperationNone)
                    {
                        double a = d.Value is double x ? x : 0, b = s.Value is double y ? y : 0;
                        if (s.Value is double || s.Value == null)
                        {
                            double v = op == XlPasteSpecialOperation.xlPasteSpecialOperationAdd ? a + b
                                     : op == XlPasteSpecialOperation.xlPasteSpecialOperationSubtract ? a - b
                                     : op == XlPasteSpecialOperation.xlPasteSpecialOperationMultiply ? a * b
                                     : b == 0 ? double.NaN : a / b;
                            if (double.IsNaN(v)) d.Value = ErrorValues.Div0; else d.Value = v;
                            d.Formula = null;
                        }
                        continue;
                    }
                    if (keepFormula && !string.IsNullOrEmpty(s.Formula))
                    {
                        d.Formula = FormulaShift.Shift(s.Formula, tr - (SourceRow + r), tc - (SourceCol + c));
                        d.Value = s.Value;
                    }
                    else { d.Formula = null; d.Value = s.Value; }
                    d.IsArray = false;
                }
            if (type == XlPasteType.xlPasteColumnWidths || type == XlPasteType.xlPasteAll)
                if (type == XlPasteType.xlPasteColumnWidths)
                    for (int c = 0; c < Cols; c++) ws.ColumnWidths[c0 + c] = Widths[c];
            ws.RaiseChange(new Range(ws, new Rect(r0, c0, r0 + outRows - 1, c0 + outCols - 1)));
        }
    }
}
