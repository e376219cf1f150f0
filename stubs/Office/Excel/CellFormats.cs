// Stand-in for the Office object model (host code, not project code): Font, Interior, Border(s), Characters, Comment, Validation, FormatConditions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Excel's first eight palette colours (ColorIndex 1-8), as OLE colours.</summary>
    internal static class Palette
    {
        private static readonly double[] Colors = { 0, 16777215, 255, 65280, 16711680, 65535, 16711935, 16776960 };
        /// <summary>
        /// An index above 8 gives 0 (black) here, while Excel's palette defines 56 colour indexes.
        /// </summary>
        public static double ColorOf(int index) => index >= 1 && index <= Colors.Length ? Colors[index - 1] : 0;
        /// <summary>
        /// Picks the nearest of only these eight colours by squared distance over the red, green
        /// and blue bytes, with ties going to the lower index, so setting a Color records a
        /// ColorIndex from 1 to 8, while Excel chooses among its 56 palette entries. Example: 128
        /// is red 128, which lies 16384 from black (0) but only 16129 from 255, so it gives 3.
        /// </summary>
        public static int IndexOf(double color)
        {
            int best = 1; double bestD = double.MaxValue; int c = (int)color;
            for (int i = 0; i < Colors.Length; i++)
            {
                int p = (int)Colors[i];
                double d = Sq((c & 255) - (p & 255)) + Sq(((c >> 8) & 255) - ((p >> 8) & 255)) + Sq(((c >> 16) & 255) - ((p >> 16) & 255));
                if (d < bestD) { bestD = d; best = i + 1; }
            }
            return best;
        }
        private static double Sq(double x) => x * x;
    }

    /// <summary>The font of a range (or of some characters of a cell).</summary>
    public partial class Font
    {
        private readonly Range _range;
        private readonly CellData _own;
        internal Font(Range range) { _range = range; }
        /// <summary>A font that keeps its own settings (charts, shapes).</summary>
        internal Font() { _own = new CellData(); }

        private object Get<T>(Func<CellData, T> g) => _range == null ? (object)g(_own) : _range.CommonOrNull(g);
        private void Set(Action<CellData> s) { if (_range != null) _range.ForEach(s); else s(_own); }

        public dynamic Bold { get => Get(c => c.Bold); set { bool v = Convert.ToBoolean((object)value); Set(c => c.Bold = v); } }
        public dynamic Italic { get => Get(c => c.Italic); set { bool v = Convert.ToBoolean((object)value); Set(c => c.Italic = v); } }
        public dynamic Strikethrough { get => Get(c => c.Strikethrough); set { bool v = Convert.ToBoolean((object)value); Set(c => c.Strikethrough = v); } }
        public dynamic Superscript { get => Get(c => c.Superscript); set { bool v = Convert.ToBoolean((object)value); Set(c => { c.Superscript = v; if (v) c.Subscript = false; }); } }
        public dynamic Subscript { get => Get(c => c.Subscript); set { bool v = Convert.ToBoolean((object)value); Set(c => { c.Subscript = v; if (v) c.Superscript = false; }); } }
        public dynamic Size { get => Get(c => c.FontSize); set { double v = Convert.ToDouble((object)value); Set(c => c.FontSize = v); } }
        public dynamic Name { get => Get(c => c.FontName); set { string v = Convert.ToString((object)value); Set(c => c.FontName = v); } }
        public dynamic Underline { get => Get(c => c.Underline); set { int v = UnderlineValue((object)value); Set(c => c.Underline = v); } }
        public dynamic Color
        {
            get => Get(c => c.FontColor);
            set { double v = Convert.ToDouble((object)value); Set(c => { c.FontColor = v; c.FontColorIndex = Palette.IndexOf(v); }); }
        }
        public dynamic ColorIndex
        {
            get => Get(c => c.FontColorIndex);
            set
            {
                int v = Convert.ToInt32((object)value);
                Set(c => { c.FontColorIndex = v; c.FontColor = v > 0 ? Palette.ColorOf(v) : 0; });
            }
        }
        public dynamic FontStyle
        {
            get => Get(c => c.Bold && c.Italic ? "Bold Italic" : c.Bold ? "Bold" : c.Italic ? "Italic" : "Regular");
            set { string s = Convert.ToString((object)value) ?? ""; Set(c => { c.Bold = s.Contains("Bold"); c.Italic = s.Contains("Italic"); }); }
        }

        private static int UnderlineValue(object v)
        {
            if (v is bool b) return b ? (int)XlUnderlineStyle.xlUnderlineStyleSingle : (int)XlUnderlineStyle.xlUnderlineStyleNone;
            return Convert.ToInt32(v);
        }
    }

    /// <summary>The fill of a range.</summary>
    public class Interior
    {
        private readonly Range _range;
        internal Interior(Range range) { _range = range; }

        public dynamic Color
        {
            get => _range.CommonOrNull(c => c.FillColor);
            set
            {
                double v = Convert.ToDouble((object)value);
                _range.ForEach(c => { c.FillColor = v; c.FillColorIndex = Palette.IndexOf(v); c.Pattern = (int)XlPattern.xlPatternSolid; });
            }
        }
        public dynamic ColorIndex
        {
            get => _range.CommonOrNull(c => c.FillColorIndex);
            set
            {
                int v = Convert.ToInt32((object)value);
                _range.ForEach(c =>
                {
                    c.FillColorIndex = v;
                    if (v == (int)XlColorIndex.xlColorIndexNone || v == (int)XlColorIndex.xlColorIndexAutomatic)
                    { c.FillColor = 16777215; c.Pattern = (int)XlPattern.xlPatternNone; c.FillColorIndex = (int)XlColorIndex.xlColorIndexNone; }
                    else { c.FillColor = Palette.ColorOf(v); c.Pattern = (int)XlPattern.xlPatternSolid; }
                });
            }
        }
        public dynamic Pattern
        {
            get => _range.CommonOrNull(c => c.Pattern);
            set
            {
                int v = Convert.ToInt32((object)value);
                _range.ForEach(c =>
                {
                    c.Pattern = v;
                    if (v == (int)XlPattern.xlPatternNone) { c.FillColor = 16777215; c.FillColorIndex = (int)XlColorIndex.xlColorIndexNone; }
                });
            }
        }
        public dynamic PatternColor
        {
            get => _range.CommonOrNull(c => c.PatternColor);
            set { double v = Convert.ToDouble((object)value); _range.ForEach(c => c.PatternColor = v); }
        }
    }

    /// <summary>One border of a range: an outer edge, the inside lines or a diagonal.</summary>
    public class Border
    {
        private readonly Range _range;
        private readonly int _index;
        private readonly BorderData _own;
        internal Border(Range range, int index) { _range = range; _index = index; }
        /// <summary>A border that keeps its own settings (chart parts).</summary>
        internal Border() { _own = new BorderData(); }

        /// <summary>The (cell, edge) pairs this border covers.</summary>
        private IEnumerable<(int r, int c, int edge)> Targets()
        {
            foreach (var a in _range.AreaList)
            {
                switch ((XlBordersIndex)_index)
                {
                    case XlBordersIndex.xlEdgeTop: for (int c = a.C1; c <= a.C2; c++) yield return (a.R1, c, _index); break;
                    case XlBordersIndex.xlEdgeBottom: for (int c = a.C1; c <= a.C2; c++) yield return (a.R2, c, _index); break;
                    case XlBordersIndex.xlEdgeLeft: for (int r = a.R1; r <= a.R2; r++) yield return (r, a.C1, _index); break;
                    case XlBordersIndex.xlEdgeRight: for (int r = a.R1; r <= a.R2; r++) yield return (r, a.C2, _index); break;
                    case XlBordersIndex.xlInsideHorizontal:
                        for (int r = a.R1; r < a.R2; r++) for (int c = a.C1; c <= a.C2; c++) yield return (r, c, (int)XlBordersIndex.xlEdgeBottom);
                        break;
                    case XlBordersIndex.xlInsideVertical:
                        for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c < a.C2; c++) yield return (r, c, (int)XlBordersIndex.xlEdgeRight);
                        break;
                    default:
                        for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) yield return (r, c, _index);
                        break;
                }
            }
        }

        private BorderData Read(int r, int c, int edge)
        {
            var own = _range.Sheet.GetCell(r, c, false)?.Border(edge, false);
            if (own != null && own.LineStyle != (int)XlLineStyle.xlLineStyleNone) return own;
            (int nr, int nc, int ne) = edge == 8 ? (r - 1, c, 9) : edge == 9 ? (r + 1, c, 8) : edge == 7 ? (r, c - 1, 10) : edge == 10 ? (r, c + 1, 7) : (0, 0, 0);
            var other = nr >= 1 && nc >= 1 ? _range.Sheet.GetCell(nr, nc, false)?.Border(ne, false) : null;
            return other != null && other.LineStyle != (int)XlLineStyle.xlLineStyleNone ? other : own ?? new BorderData();
        }

        private object Get<T>(Func<BorderData, T> g)
        {
            if (_own != null) return g(_own);
            bool first = true; T value = default(T);
            foreach (var t in Targets())
            {
                var v = g(Read(t.r, t.c, t.edge));
                if (first) { value = v; first = false; }
                else if (!Equals(v, value)) return null;
            }
            return first ? (object)g(new BorderData()) : value;
        }

        private void Set(Action<BorderData> s)
        {
            if (_own != null) { s(_own); return; }
            foreach (var t in Targets().ToList())
            {
                s(_range.Sheet.GetCell(t.r, t.c, true).Border(t.edge, true));
                // the neighbour's facing edge is the same line in Excel
                (int nr, int nc, int ne) = t.edge == 8 ? (t.r - 1, t.c, 9) : t.edge == 9 ? (t.r + 1, t.c, 8) : t.edge == 7 ? (t.r, t.c - 1, 10) : t.edge == 10 ? (t.r, t.c + 1, 7) : (0, 0, 0);
                var n = nr >= 1 && nc >= 1 ? _range.Sheet.GetCell(nr, nc, false)?.Border(ne, false) : null;
                if (n != null) s(n);
            }
        }

        public dynamic LineStyle
        {
            get => Get(b => b.LineStyle);
            set { int v = Convert.ToInt32((object)value); Set(b => b.LineStyle = v); }
        }
        public dynamic Weight
        {
            get => Get(b => b.Weight);
            set { int v = Convert.ToInt32((object)value); Set(b => { b.Weight = v; if (b.LineStyle == (int)XlLineStyle.xlLineStyleNone) b.LineStyle = (int)XlLineStyle.xlContinuous; }); }
        }
        public dynamic Color
        {
            get => Get(b => b.Color);
            set { double v = Convert.ToDouble((object)value); Set(b => { b.Color = v; b.ColorIndex = Palette.IndexOf(v); if (b.LineStyle == (int)XlLineStyle.xlLineStyleNone) b.LineStyle = (int)XlLineStyle.xlContinuous; }); }
        }
        public dynamic ColorIndex
        {
            get => Get(b => b.ColorIndex);
            set { int v = Convert.ToInt32((object)value); Set(b => { b.ColorIndex = v; b.Color = v > 0 ? Palette.ColorOf(v) : 0; }); }
        }
    }

    /// <summary>The borders of a range; Borders[index] is one of them, the properties set all edges and inside lines.</summary>
    public class Borders : IEnumerable
    {
        private readonly Range _range;
        internal Borders(Range range) { _range = range; }
        private static readonly XlBordersIndex[] All = { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal };

        public Border this[XlBordersIndex Index] => new Border(_range, (int)Index);
        public int Count => All.Length;
        public IEnumerator GetEnumerator() => All.Select(i => this[i]).GetEnumerator();

        private object Common(Func<Border, object> g)
        {
            object first = g(this[All[0]]);
            foreach (var i in All.Take(4).Skip(1)) if (!Equals(g(this[i]), first)) return null;
            return first;
        }

        public dynamic LineStyle { get => Common(b => (object)b.LineStyle); set { foreach (var i in All) this[i].LineStyle = value; } }
        public dynamic Weight { get => Common(b => (object)b.Weight); set { foreach (var i in All) this[i].Weight = value; } }
        public dynamic Color { get => Common(b => (object)b.Color); set { foreach (var i in All) this[i].Color = value; } }
        public dynamic ColorIndex { get => Common(b => (object)b.ColorIndex); set { foreach (var i in All) this[i].ColorIndex = value; } }
    }

    /// <summary>Some characters of a cell's text; their font is the cell's font here.</summary>
    public class Characters
    {
        private readonly Range _range;
        private readonly int _start, _length;
        internal Characters(Range range, object start, object length)
        {
            _range = range;
            _start = A1.IsMissing(start) ? 1 : Convert.ToInt32(start);
            _length = A1.IsMissing(length) ? -1 : Convert.ToInt32(length);
        }
        public Font Font => new Font(_range);
        public dynamic Text
        {
            get
            {
                string t = (string)_range.Text ?? "";
                int s = Math.Max(0, Math.Min(t.Length, _start - 1));
                return _length < 0 ? t.Substring(s) : t.Substring(s, Math.Max(0, Math.Min(_length, t.Length - s)));
            }
            // Setting replaces the whole cell value in this stub, while Excel replaces only the
            // characters from Start for Length.
            set => _range.Value = value;
        }
        public int Count => ((string)Text).Length;
    }

    /// <summary>A note on a cell.</summary>
    public class Comment
    {
        private readonly Worksheet _sheet;
        private readonly int _row, _col;
        internal Comment(Worksheet sheet, int row, int col) { _sheet = sheet; _row = row; _col = col; }
        private CommentData Data => _sheet.GetCell(_row, _col, false)?.Comment ?? new CommentData();

        /// <summary>Gets the text; with Text given, sets it (from Start, replacing unless Overwrite is false).</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (!A1.IsMissing(Text))
            {
                var d = _sheet.GetCell(_row, _col, true).Comment;
                if (d != null)
                {
                    string t = Convert.ToString(Text);
                    if (A1.IsMissing(Start)) d.Text = t;
                    else
                    {
                        int s = Math.Max(0, Math.Min(d.Text.Length, Convert.ToInt32(Start) - 1));
                        d.Text = A1.Flag(Overwrite, true) ? d.Text.Substring(0, s) + t : d.Text.Insert(s, t);
                    }
                }
            }
            return Data.Text;
        }
        public string Author => Data.Author;
        public bool Visible { get => Data.Visible; set { var d = _sheet.GetCell(_row, _col, false)?.Comment; if (d != null) d.Visible = value; } }
        /// <summary>The cell the note is on.</summary>
        public dynamic Parent => new Range(_sheet, new Rect(_row, _col, _row, _col));
        public void Delete() { var cell = _sheet.GetCell(_row, _col, false); if (cell != null) cell.Comment = null; }
    }

    /// <summary>The notes of a sheet.</summary>
    public class Comments : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal Comments(Worksheet sheet) { _sheet = sheet; }
        private List<Comment> List() => _sheet.StoredPositions().Where(p => _sheet.GetCell(p.r, p.c, false)?.Comment != null)
            .OrderBy(p => p.r).ThenBy(p => p.c).Select(p => new Comment(_sheet, p.r, p.c)).ToList();
        public int Count => List().Count;
        public Comment this[int Index] => List()[Index - 1];
        public IEnumerator GetEnumerator() => List().GetEnumerator();
    }

    /// <summary>Data validation of a cell: only its type is kept (-1 = none; reading it then fails as in Excel).</summary>
    public class Validation
    {
        private readonly Range _range;
        internal Validation(Range range) { _range = range; }
        public int Type
        {
            get
            {
                int t = _range.Sheet.GetCell(_range.Row, _range.Column, false)?.ValidationType ?? -1;
                if (t < 0) throw new System.Runtime.InteropServices.COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
                return t;
            }
        }
        public void Delete() => _range.ForEach(c => c.ValidationType = -1);
    }

    /// <summary>Conditional formats of a range: only their count is kept.</summary>
    public class FormatConditions : IEnumerable
    {
        private readonly Range _range;
        internal FormatConditions(Range range) { _range = range; }
        public int Count => _range.Positions().Select(p => _range.Sheet.GetCell(p.r, p.c, false)?.FormatConditionCount ?? 0).DefaultIfEmpty(0).Max();
        public void Delete() => _range.ForEach(c => c.FormatConditionCount = 0);
        /// <summary>
        /// Yields the numbers 1 to Count rather than FormatCondition objects as Excel does.
        /// </summary>
        public IEnumerator GetEnumerator() => Enumerable.Range(1, Count).Select(i => (object)i).GetEnumerator();
    }

    /// <summary>Number display for Range.Text.</summary>
    internal static class Format
    {
        public static string Raw(object v)
        {
            switch (v)
            {
                case null: return "";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case bool b: return b ? "TRUE" : "FALSE";
                case int e: return ErrorValues.Text(e);
                case DateTime dt: return dt.ToOADate().ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        public static string Display(object v, string fmt)
        {
            if (v == null) return "";
            if (v is bool || v is int) return Raw(v);
            if (v is string s) return s;
            if (v is DateTime dt) return dt.ToString(string.IsNullOrEmpty(fmt) || fmt == "General" ? "M/d/yyyy" : NetDate(fmt), CultureInfo.InvariantCulture);
            double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(fmt) || fmt == "General" || fmt == "@") return d.ToString("0.##########", CultureInfo.InvariantCulture);
            try
            {
                var sections = fmt.Split(';');
                string sec = d < 0 && sections.Length > 1 ? sections[1] : d == 0 && sections.Length > 2 ? sections[2] : sections[0];
                bool neg = d < 0 && sections.Length > 1;
                sec = System.Text.RegularExpressions.Regex.Replace(sec, @"\[[^\]]*\]|_.|\*.", "");
                sec = sec.Replace("\\", "");
                string r = (neg ? -d : d).ToString(sec, CultureInfo.InvariantCulture);
                return r.Trim();
            }
            catch (FormatException) { return d.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Every "m" becomes the month code here, including the minutes in "h:mm", while Excel
        /// reads "m" next to hours or seconds as minutes.
        /// </summary>
        private static string NetDate(string fmt) => fmt.Replace("mmm", "MMM").Replace("mm", "MM").Replace("m", "M").Replace("AM/PM", "tt");
    }
}
