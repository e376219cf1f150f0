// Stand-in for the Office object model (host code, not project code): Range over one rectangle or a union of rectangles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal enum RangeMode { Cells, Rows, Columns }

    /// <summary>A range of cells. Cells[r, c] and this[r, c] are relative to the first area's top-left cell.</summary>
    public partial class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly List<Rect> AreaList;
        internal readonly RangeMode Mode;

        internal Range(Worksheet sheet, IEnumerable<Rect> areas, RangeMode mode = RangeMode.Cells)
        {
            Sheet = sheet;
            AreaList = areas.ToList();
            Mode = mode;
        }

        internal Range(Worksheet sheet, Rect area, RangeMode mode = RangeMode.Cells) : this(sheet, new[] { area }, mode) { }

        internal Rect First => AreaList[0];

        /// <summary>The application.</summary>
        public Application Application => Sheet.Application;
        /// <summary>The sheet of the range.</summary>
        public Worksheet Worksheet => Sheet;
        /// <summary>The sheet of the range (a Variant in Excel).</summary>
        public dynamic Parent => Sheet;

        // ---- cells and their enumeration ----

        /// <summary>Every cell position of the range, area by area, row by row. For very large areas only stored cells.</summary>
        internal IEnumerable<(int r, int c)> Positions()
        {
            foreach (var a in AreaList)
            {
                if (a.CellCount > 200000)
                {
                    foreach (var p in Sheet.StoredPositionsIn(a)) yield return p;
                    continue;
                }
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return (r, c);
            }
        }

        internal IEnumerable<CellData> CellsForWrite() => Positions().Select(p => Sheet.GetCell(p.r, p.c, true));

        internal T Common<T>(Func<CellData, T> get, out bool mixed)
        {
            mixed = false;
            bool first = true;
            T value = default(T);
            foreach (var p in Positions())
            {
                var v = get(Sheet.GetCell(p.r, p.c, false) ?? Worksheet.EmptyCell);
                if (first) { value = v; first = false; }
                else if (!Equals(v, value)) { mixed = true; return default(T); }
            }
            if (first) value = get(Worksheet.EmptyCell);
            return value;
        }

        /// <summary>The common value of the cells, or null when they differ (Excel answers Null).</summary>
        internal object CommonOrNull<T>(Func<CellData, T> get)
        {
            var v = Common(get, out bool mixed);
            return mixed ? null : (object)v;
        }

        internal void ForEach(Action<CellData> set)
        {
            foreach (var c in CellsForWrite().ToList()) set(c);
        }

        /// <summary>Number of cells (rows or columns for Rows/Columns).</summary>
        public int Count
        {
            get
            {
                long n = 0;
                foreach (var a in AreaList)
                    n += Mode == RangeMode.Rows ? a.Rows : Mode == RangeMode.Columns ? a.Cols : a.CellCount;
                return n > int.MaxValue ? int.MaxValue : (int)n;
            }
        }

        /// <summary>Number of cells as a long.</summary>
        public long CountLarge => AreaList.Sum(a => a.CellCount);

        public IEnumerator GetEnumerator()
        {
            foreach (var a in AreaList)
            {
                if (Mode == RangeMode.Rows)
                    for (int r = a.R1; r <= a.R2; r++) yield return new Range(Sheet, new Rect(r, a.C1, r, a.C2));
                else if (Mode == RangeMode.Columns)
                    for (int c = a.C1; c <= a.C2; c++) yield return new Range(Sheet, new Rect(a.R1, c, a.R2, c));
                else
                    foreach (var p in new Range(Sheet, a).Positions()) yield return new Range(Sheet, new Rect(p.r, p.c, p.r, p.c));
            }
        }

        /// <summary>The cells of the range.</summary>
        public Range Cells => new Range(Sheet, AreaList, RangeMode.Cells);
        /// <summary>The rows of the range.</summary>
        public Range Rows => new Range(Sheet, AreaList, RangeMode.Rows);
        /// <summary>The columns of the range.</summary>
        public Range Columns => new Range(Sheet, AreaList, RangeMode.Columns);
        /// <summary>Whole rows.</summary>
        public Range EntireRow => new Range(Sheet, AreaList.Select(a => new Rect(a.R1, 1, a.R2, A1.MaxCols)), RangeMode.Rows);
        /// <summary>Whole columns.</summary>
        public Range EntireColumn => new Range(Sheet, AreaList.Select(a => new Rect(1, a.C1, A1.MaxRows, a.C2)), RangeMode.Columns);
        /// <summary>The areas of a multi-area range.</summary>
        public Areas Areas => new Areas(this);
        /// <summary>The first row number.</summary>
        public int Row => First.R1;
        /// <summary>The first column number.</summary>
        public int Column => First.C1;

        /// <summary>Cells[row, col] relative to the first area; Rows[i]/Columns[i] for row or column ranges; [i] counts cells row by row.</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => ItemAt(RowIndex, ColumnIndex);
            set => ItemAt(RowIndex, ColumnIndex).Value = value;
        }

        internal Range ItemAt(object rowIndex, object columnIndex)
        {
            var a = First;
            if (A1.IsMissing(columnIndex))
            {
                if (rowIndex is string s) return new Range(Sheet, Sheet.ParseAreas(s, a.R1, a.C1));
                int i = Convert.ToInt32(rowIndex, CultureInfo.InvariantCulture);
                if (Mode == RangeMode.Rows) return new Range(Sheet, new Rect(a.R1 + i - 1, a.C1, a.R1 + i - 1, a.C2));
                if (Mode == RangeMode.Columns) return new Range(Sheet, new Rect(a.R1, a.C1 + i - 1, a.R2, a.C1 + i - 1));
                int cols = a.Cols;
                int r = a.R1 + (i - 1) / cols, c = a.C1 + (i - 1) % cols;
                return new Range(Sheet, new Rect(r, c, r, c));
            }
            int row = a.R1 + Convert.ToInt32(rowIndex, CultureInfo.InvariantCulture) - 1;
            int col = columnIndex is string letters ? A1.ColumnNumber(letters) : a.C1 + Convert.ToInt32(columnIndex, CultureInfo.InvariantCulture) - 1;
            return new Range(Sheet, new Rect(row, col, row, col));
        }

        /// <summary>Offset[rows, cols] of the range.</summary>
        public RangeIndexer Offset => new RangeIndexer((ro, co) =>
        {
            int dr = A1.IsMissing(ro) ? 0 : Convert.ToInt32(ro), dc = A1.IsMissing(co) ? 0 : Convert.ToInt32(co);
            return new Range(Sheet, AreaList.Select(a => new Rect(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)));
        });

        /// <summary>Resize[rows, cols] from the top-left cell.</summary>
        public RangeIndexer Resize => new RangeIndexer((ro, co) =>
        {
            var a = First;
            int rows = A1.IsMissing(ro) ? a.Rows : Convert.ToInt32(ro), cols = A1.IsMissing(co) ? a.Cols : Convert.ToInt32(co);
            return new Range(Sheet, new Rect(a.R1, a.C1, a.R1 + rows - 1, a.C1 + cols - 1));
        });

        /// <summary>The edge of the data block in a direction, as Ctrl+arrow moves.</summary>
        public RangeIndexer End => new RangeIndexer((d, _) => Sheet.EndFrom(First.R1, First.C1, (XlDirection)Convert.ToInt32(d)));

        /// <summary>The merged area that contains the first cell.</summary>
        public Range MergeArea
        {
            get
            {
                var m = Sheet.MergedAt(First.R1, First.C1);
                return new Range(Sheet, m ?? new Rect(First.R1, First.C1, First.R1, First.C1));
            }
        }

        // ---- address ----

        /// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo].</summary>
        public AddressIndexer Address => new AddressIndexer(this);
        /// <summary>The address as Excel's get_Address gives it.</summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
            => MakeAddress(RowAbsolute, ColumnAbsolute, ReferenceStyle, External);
        /// <summary>Same as get_Address (no locale here).</summary>
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
            => MakeAddress(RowAbsolute, ColumnAbsolute, ReferenceStyle, External);

        internal string MakeAddress(object rowAbs, object colAbs, XlReferenceStyle style, object external)
        {
            bool ar = A1.Flag(rowAbs, true), ac = A1.Flag(colAbs, true);
            string s = string.Join(",", AreaList.Select(a => style == XlReferenceStyle.xlR1C1 ? A1.R1C1(a) : A1.Area(a, ar, ac)));
            if (A1.Flag(external, false))
            {
                string book = Sheet.Workbook?.Name ?? "Book1";
                string prefix = "[" + book + "]" + Sheet.Name;
                bool quote = !Regex.IsMatch(prefix, @"^[\[\]A-Za-z0-9_.]+$");
                s = (quote ? "'" + prefix.Replace("'", "''") + "'" : prefix) + "!" + s;
            }
            return s;
        }

        // ---- values ----

        private object CellValue(int r, int c, bool value2)
        {
            var cell = Sheet.GetCell(r, c, false);
            var v = cell?.Value;
            if (value2 && v is DateTime dt) return dt.ToOADate();
            return v;
        }

        private object Read(Func<int, int, object> get)
        {
            var a = First;
            if (a.Rows == 1 && a.Cols == 1) return get(a.R1, a.C1);
            var arr = Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            if (a.CellCount > 200000)
            {
                foreach (var p in Sheet.StoredPositionsIn(a)) arr.SetValue(get(p.r, p.c), p.r - a.R1 + 1, p.c - a.C1 + 1);
                return arr;
            }
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                    arr.SetValue(get(r, c), r - a.R1 + 1, c - a.C1 + 1);
            return arr;
        }

        private void Write(object value, Action<CellData, object> set)
        {
            if (value is Array arr && arr.Rank == 2)
            {
                var a = First;
                int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                int rows = arr.GetLength(0), cols = arr.GetLength(1);
                for (int r = 0; r < a.Rows; r++)
                    for (int c = 0; c < a.Cols; c++)
                    {
                        object v = r < rows && c < cols ? arr.GetValue(lr + r, lc + c) : ErrorValues.NA;
                        set(Sheet.GetCell(a.R1 + r, a.C1 + c, true), v);
                    }
            }
            else if (value is Array arr1 && arr1.Rank == 1)
            {
                var a = First;
                for (int r = 0; r < a.Rows; r++)
                    for (int c = 0; c < a.Cols; c++)
                        set(Sheet.GetCell(a.R1 + r, a.C1 + c, true), c < arr1.Length ? arr1.GetValue(arr1.GetLowerBound(0) + c) : ErrorValues.NA);
            }
            else
            {
                foreach (var cell in CellsForWrite().ToList()) set(cell, value);
            }
            Sheet.RaiseChange(this);
        }

        /// <summary>
        /// Writes a formula. There is no calculation engine: the cell keeps its number (or error, or
        /// true/false) as its value, and gets 0 when it had none, so that it reads as non-empty like
        /// a calculated cell.
        /// </summary>
        internal static void SetFormula(CellData cell, string formula, bool array = false)
        {
            cell.Formula = formula;
            cell.IsArray = array;
            if (!(cell.Value is double || cell.Value is bool || cell.Value is int)) cell.Value = 0.0;
        }

        internal static void SetCellValue(CellData cell, object v)
        {
            if (v is string s && s.StartsWith("=") && s.Length > 1) { SetFormula(cell, s); return; }
            cell.Formula = null;
            cell.IsArray = false;
            cell.Value = Normalize(v);
        }

        internal static object Normalize(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s when s.Length == 0: return null;
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && !s.StartsWith("'"): return d;
                case string s when s.StartsWith("'"): return s.Substring(1);
                case string s: return s;
                case bool b: return b;
                case DateTime dt: return dt;
                case decimal m: return (double)m;
                case int _: case long _: case short _: case byte _: case float _: case double _: case uint _: case ulong _:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        /// <summary>The value (object[,] from 1 for several cells; DateTime for dates).</summary>
        public dynamic Value
        {
            get => Read((r, c) => CellValue(r, c, false));
            set => Write((object)value, SetCellValue);
        }

        /// <summary>The value without dates (OLE date numbers).</summary>
        public dynamic Value2
        {
            get => Read((r, c) => CellValue(r, c, true));
            set => Write((object)value, SetCellValue);
        }

        public object get_Value(object RangeValueDataType = null) => Value;
        public void set_Value(object RangeValueDataType = null, object value = null) => Value = value;

        private string FormulaOf(int r, int c)
        {
            var cell = Sheet.GetCell(r, c, false);
            if (cell == null) return "";
            if (!string.IsNullOrEmpty(cell.Formula)) return cell.Formula;
            return Format.Raw(cell.Value);
        }

        /// <summary>The formula, or the constant as text.</summary>
        public dynamic Formula
        {
            get => Read(FormulaOf);
            set => Write((object)value, (cell, v) =>
            {
                if (v is string s && s.StartsWith("=") && s.Length > 1) SetFormula(cell, s);
                else SetCellValue(cell, v);
            });
        }

        /// <summary>The formula in R1C1 form: references are kept as the document gives them.</summary>
        public dynamic FormulaR1C1
        {
            get => Formula;
            set => Formula = value;
        }

        /// <summary>An array formula over the range.</summary>
        public dynamic FormulaArray
        {
            get => Sheet.GetCell(First.R1, First.C1, false)?.Formula;
            set { string f = (string)value; ForEach(c => SetFormula(c, f, true)); Sheet.RaiseChange(this); }
        }

        /// <summary>True when every cell has a formula, false when none, null when mixed.</summary>
        public dynamic HasFormula => CommonOrNull(c => !string.IsNullOrEmpty(c.Formula));
        /// <summary>True when the cell is part of an array formula.</summary>
        public dynamic HasArray => CommonOrNull(c => c.IsArray);

        /// <summary>The displayed text of the first cell.</summary>
        public dynamic Text
        {
            get
            {
                var cell = Sheet.GetCell(First.R1, First.C1, false);
                return cell == null ? "" : Format.Display(cell.Value, cell.NumberFormat);
            }
        }

        /// <summary>The number format, null when the cells differ.</summary>
        public dynamic NumberFormat
        {
            get => CommonOrNull(c => c.NumberFormat);
            set { string f = Convert.ToString((object)value, CultureInfo.InvariantCulture); ForEach(c => c.NumberFormat = f); }
        }
        public dynamic NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }

        // ---- formats ----

        public Font Font => new Font(this);
        public Interior Interior => new Interior(this);
        public Borders Borders => new Borders(this);

        public dynamic HorizontalAlignment
        {
            get => CommonOrNull(c => c.HAlign);
            set { int v = Convert.ToInt32((object)value); ForEach(c => c.HAlign = v); }
        }
        public dynamic VerticalAlignment
        {
            get => CommonOrNull(c => c.VAlign);
            set { int v = Convert.ToInt32((object)value); ForEach(c => c.VAlign = v); }
        }
        public dynamic IndentLevel
        {
            get => CommonOrNull(c => c.IndentLevel);
            set { int v = Convert.ToInt32((object)value); ForEach(c => c.IndentLevel = v); }
        }
        public dynamic WrapText
        {
            get => CommonOrNull(c => c.WrapText);
            set { bool v = Convert.ToBoolean((object)value); ForEach(c => c.WrapText = v); }
        }

        /// <summary>The cell style (a Style; set with a Style or a style name).</summary>
        public dynamic Style
        {
            get
            {
                var name = CommonOrNull(c => c.Style) as string ?? "Normal";
                return Sheet.Workbook?.Styles.Find(name) ?? new Style(null, name, true);
            }
            set
            {
                string name = value is Style st ? st.Name : Convert.ToString((object)value);
                ForEach(c => c.Style = name);
            }
        }

        public Characters get_Characters(object Start = null, object Length = null) => new Characters(this, Start, Length);
        /// <summary>Characters[start, length] of the cell text.</summary>
        public CharactersIndexer Characters => new CharactersIndexer(this);

        public FormatConditions FormatConditions => new FormatConditions(this);
        public Validation Validation => new Validation(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(Sheet, this);

        // ---- merge ----

        public void Merge(object Across = null)
        {
            if (A1.Flag(Across, false))
                foreach (var a in AreaList) for (int r = a.R1; r <= a.R2; r++) Sheet.Merge(new Rect(r, a.C1, r, a.C2));
            else
                foreach (var a in AreaList) Sheet.Merge(a);
        }

        public void UnMerge()
        {
            foreach (var a in AreaList) Sheet.UnMerge(a);
        }

        /// <summary>True when the cells are merged, false when not, null when mixed.</summary>
        public dynamic MergeCells
        {
            get
            {
                bool any = false, all = true;
                foreach (var p in Positions())
                {
                    if (Sheet.MergedAt(p.r, p.c) != null) any = true; else all = false;
                }
                return all && any ? (object)true : !any ? (object)false : null;
            }
            set { if (Convert.ToBoolean((object)value)) Merge(); else UnMerge(); }
        }

        // ---- sizes and positions (points) ----

        public dynamic RowHeight
        {
            get
            {
                var a = First; double h = Sheet.RowHeightOf(a.R1);
                for (int r = a.R1 + 1; r <= Math.Min(a.R2, a.R1 + 10000); r++) if (Sheet.RowHeightOf(r) != h) return null;
                return h;
            }
            set { double v = Convert.ToDouble((object)value); foreach (var a in AreaList) for (int r = a.R1; r <= a.R2; r++) Sheet.RowHeights[r] = v; }
        }

        public dynamic ColumnWidth
        {
            get
            {
                var a = First; double w = Sheet.ColumnWidthOf(a.C1);
                for (int c = a.C1 + 1; c <= a.C2; c++) if (Sheet.ColumnWidthOf(c) != w) return null;
                return w;
            }
            set { double v = Convert.ToDouble((object)value); foreach (var a in AreaList) for (int c = a.C1; c <= a.C2; c++) Sheet.ColumnWidths[c] = v; }
        }

        public dynamic Left => Sheet.ColumnLeft(First.C1);
        public dynamic Top => Sheet.RowTop(First.R1);
        public dynamic Width => Sheet.ColumnLeft(First.C2 + 1) - Sheet.ColumnLeft(First.C1);
        public dynamic Height => Sheet.RowTop(First.R2 + 1) - Sheet.RowTop(First.R1);

        /// <summary>Hidden rows (Rows/EntireRow) or columns (Columns/EntireColumn).</summary>
        public dynamic Hidden
        {
            get
            {
                var a = First;
                bool columns = Mode == RangeMode.Columns || (a.R1 == 1 && a.R2 == A1.MaxRows);
                return columns ? Sheet.HiddenColumns.Contains(a.C1) : Sheet.HiddenRows.Contains(a.R1);
            }
            set
            {
                bool h = Convert.ToBoolean((object)value);
                foreach (var a in AreaList)
                {
                    bool columns = Mode == RangeMode.Columns || (a.R1 == 1 && a.R2 == A1.MaxRows);
                    if (columns) for (int c = a.C1; c <= a.C2; c++) { if (h) Sheet.HiddenColumns.Add(c); else Sheet.HiddenColumns.Remove(c); }
                    else for (int r = a.R1; r <= a.R2; r++) { if (h) Sheet.HiddenRows.Add(r); else Sheet.HiddenRows.Remove(r); }
                }
            }
        }

        /// <summary>Fits column widths to the text (about one point per character).</summary>
        public dynamic AutoFit()
        {
            foreach (var a in AreaList)
            {
                if (Mode == RangeMode.Rows) continue;
                for (int c = a.C1; c <= a.C2; c++)
                {
                    int longest = 0;
                    foreach (var p in Sheet.StoredPositionsIn(new Rect(1, c, A1.MaxRows, c)))
                    {
                        var cell = Sheet.GetCell(p.r, p.c, false);
                        longest = Math.Max(longest, Format.Display(cell.Value, cell.NumberFormat).Length);
                    }
                    Sheet.ColumnWidths[c] = Math.Max(Worksheet.DefaultColumnWidth, longest + 1);
                }
            }
            return true;
        }

        // ---- selection ----

        /// <summary>Selects the range: its sheet becomes active and SheetSelectionChange is raised.</summary>
        public dynamic Select(object Replace = null)
        {
            Sheet.Activate();
            Application?.SetSelection(this, new Range(Sheet, new Rect(First.R1, First.C1, First.R1, First.C1)));
            return true;
        }

        /// <summary>Makes the cell the active cell.</summary>
        public dynamic Activate()
        {
            Sheet.Activate();
            var app = Application;
            if (app == null) return true;
            if (app.Selection is Range sel && sel.Sheet == Sheet && sel.AreaList.Any(a => a.Contains(First.R1, First.C1)))
                app.SetActiveCell(new Range(Sheet, new Rect(First.R1, First.C1, First.R1, First.C1)));
            else
                Select();
            return true;
        }

        // ---- comments ----

        /// <summary>The note on the first cell, or null.</summary>
        public Comment Comment
        {
            get
            {
                var cell = Sheet.GetCell(First.R1, First.C1, false);
                return cell?.Comment == null ? null : new Comment(Sheet, First.R1, First.C1);
            }
        }

        /// <summary>Adds a note to the first cell; fails if it has one (as Excel does).</summary>
        /// <summary>No dynamic arrays here: null.</summary>
        public Range SpillRange => null;
        /// <summary>No threaded comments here (notes only): null.</summary>
        public dynamic CommentThreaded => null;

        public Comment AddComment(object Text = null)
        {
            var cell = Sheet.GetCell(First.R1, First.C1, true);
            if (cell.Comment != null) throw new COMException("The cell already has a comment.", unchecked((int)0x800A03EC));
            cell.Comment = new CommentData { Text = A1.IsMissing(Text) ? "" : Convert.ToString(Text), Author = Application?.UserName ?? "" };
            return new Comment(Sheet, First.R1, First.C1);
        }

        public void ClearComments() => ForEach(c => c.Comment = null);

        // ---- clearing, inserting, deleting ----

        public dynamic ClearContents()
        {
            ForEach(c => { c.Value = null; c.Formula = null; c.IsArray = false; });
            Sheet.RaiseChange(this);
            return true;
        }

        public dynamic ClearFormats()
        {
            ForEach(c => c.CopyFormatsFrom(Worksheet.EmptyCell));
            return true;
        }

        public dynamic Clear()
        {
            foreach (var p in Positions().ToList()) Sheet.RemoveCell(p.r, p.c);
            Sheet.RaiseChange(this);
            return true;
        }

        /// <summary>Inserts cells, shifting the others down (default) or right.</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            var a = First;
            bool wholeRows = a.C1 == 1 && a.C2 == A1.MaxCols;
            bool down = A1.IsMissing(Shift) ? (wholeRows || a.Cols >= a.Rows) : Convert.ToInt32(Shift) == (int)XlInsertShiftDirection.xlShiftDown;
            if (down) Sheet.ShiftRows(a.R1, a.Rows, a.C1, a.C2);
            else Sheet.ShiftColumns(a.C1, a.Cols, a.R1, a.R2);
            return true;
        }

        /// <summary>Deletes the cells, shifting the others up (default for rows) or left.</summary>
        public dynamic Delete(object Shift = null)
        {
            var a = First;
            bool wholeRows = a.C1 == 1 && a.C2 == A1.MaxCols;
            bool wholeCols = a.R1 == 1 && a.R2 == A1.MaxRows;
            bool up;
            if (wholeRows) up = true;
            else if (wholeCols) up = false;
            else up = A1.IsMissing(Shift) ? a.Cols >= a.Rows : Convert.ToInt32(Shift) == -4162;
            if (up) Sheet.ShiftRows(a.R1, -a.Rows, a.C1, a.C2);
            else Sheet.ShiftColumns(a.C1, -a.Cols, a.R1, a.R2);
            return true;
        }

        // ---- special cells, precedents ----

        /// <summary>The cells of a kind; COMException "No cells were found." when none, as in Excel.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            IEnumerable<(int r, int c)> source = (Count == 1 && Type != XlCellType.xlCellTypeVisible) ? Sheet.UsedRectPositions() : Positions();
            int filter = A1.IsMissing(Value) ? 0 : Convert.ToInt32(Value);
            var hits = new List<Rect>();
            foreach (var p in source)
            {
                var cell = Sheet.GetCell(p.r, p.c, false);
                bool ok;
                switch (Type)
                {
                    case XlCellType.xlCellTypeFormulas:
                        ok = cell != null && !string.IsNullOrEmpty(cell.Formula) && (filter == 0 || (ValueKind(cell.Value) & filter) != 0);
                        break;
                    case XlCellType.xlCellTypeConstants:
                        ok = cell != null && string.IsNullOrEmpty(cell.Formula) && cell.Value != null && (filter == 0 || (ValueKind(cell.Value) & filter) != 0);
                        break;
                    case XlCellType.xlCellTypeComments: ok = cell?.Comment != null; break;
                    case XlCellType.xlCellTypeBlanks: ok = cell == null || !cell.HasContent; break;
                    case XlCellType.xlCellTypeVisible: ok = !Sheet.HiddenRows.Contains(p.r) && !Sheet.HiddenColumns.Contains(p.c); break;
                    case XlCellType.xlCellTypeAllValidation: ok = cell != null && cell.ValidationType >= 0; break;
                    case XlCellType.xlCellTypeAllFormatConditions: ok = cell != null && cell.FormatConditionCount > 0; break;
                    case XlCellType.xlCellTypeLastCell:
                        var u = Sheet.UsedRect();
                        return new Range(Sheet, new Rect(u.R2, u.C2, u.R2, u.C2));
                    default: ok = false; break;
                }
                if (ok) hits.Add(new Rect(p.r, p.c, p.r, p.c));
            }
            if (hits.Count == 0) throw new COMException("No cells were found.", unchecked((int)0x800A03EC));
            return new Range(Sheet, Worksheet.MergeRects(hits));
        }

        private static int ValueKind(object v)
        {
            if (v is double || v is DateTime) return (int)XlSpecialCellsValue.xlNumbers;
            if (v is bool) return (int)XlSpecialCellsValue.xlLogical;
            if (v is int) return (int)XlSpecialCellsValue.xlErrors;
            if (v is string) return (int)XlSpecialCellsValue.xlTextValues;
            return 0;
        }

        /// <summary>Cells on this sheet that the range's formulas refer to; COMException when none.</summary>
        public Range Precedents => Refs(true);
        public Range DirectPrecedents => Refs(false);

        private Range Refs(bool transitive)
        {
            var found = new List<Rect>();
            var seen = new HashSet<(int, int)>();
            var queue = new Queue<(int r, int c)>(Positions());
            bool first = true;
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                var f = Sheet.GetCell(p.r, p.c, false)?.Formula;
                if (string.IsNullOrEmpty(f)) { first = false; continue; }
                foreach (Match m in Regex.Matches(f, @"(?<![A-Za-z0-9_!'\]])\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?(?![A-Za-z0-9_(!])"))
                {
                    if (!A1.TryParseArea(m.Value, out var rect)) continue;
                    found.Add(rect);
                    if (transitive || first)
                        foreach (var q in new Range(Sheet, rect).Positions())
                            if (seen.Add(q) && transitive) queue.Enqueue(q);
                }
                first = false;
            }
            if (found.Count == 0) throw new COMException("No cells were found.", unchecked((int)0x800A03EC));
            return new Range(Sheet, found);
        }

        // ---- borders ----

        public dynamic BorderAround2(object LineStyle = null, XlBorderWeight Weight = XlBorderWeight.xlThin, XlColorIndex ColorIndex = XlColorIndex.xlColorIndexAutomatic, object Color = null, object ThemeColor = null)
        {
            foreach (var idx in new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight })
            {
                var b = Borders[idx];
                b.LineStyle = A1.IsMissing(LineStyle) ? (int)XlLineStyle.xlContinuous : Convert.ToInt32(LineStyle);
                b.Weight = (int)Weight;
                if (!A1.IsMissing(Color)) b.Color = Color; else b.ColorIndex = (int)ColorIndex;
            }
            return true;
        }

        public dynamic BorderAround(object LineStyle = null, XlBorderWeight Weight = XlBorderWeight.xlThin, XlColorIndex ColorIndex = XlColorIndex.xlColorIndexAutomatic, object Color = null)
            => BorderAround2(LineStyle, Weight, ColorIndex, Color);

        // ---- copy and paste ----

        /// <summary>Copies to the stand-in clipboard, or straight to Destination.</summary>
        public dynamic Copy(object Destination = null)
        {
            var snap = CellSnapshot.Take(this);
            if (!A1.IsMissing(Destination) && Destination is Range dest)
            {
                snap.PasteInto(dest, XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                return true;
            }
            StandInClipboard.SetCells(snap, this);
            if (Application != null) Application.CutCopyMode = XlCutCopyMode.xlCopy;
            return true;
        }

        /// <summary>Copies a picture of the range (a blank image here).</summary>
        public dynamic CopyPicture(object Appearance = null, object Format = null)
        {
            StandInClipboard.SetPicture(StandInClipboard.BlankImage((int)Math.Max(1, (double)Width), (int)Math.Max(1, (double)Height)), this);
            return true;
        }

        /// <summary>Pastes the clipboard's cells into the range.</summary>
        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            var snap = StandInClipboard.Cells;
            if (snap == null) throw new COMException("PasteSpecial method of Range class failed", unchecked((int)0x800A03EC));
            snap.PasteInto(this, Paste, Operation, A1.Flag(SkipBlanks, false), A1.Flag(Transpose, false));
            return true;
        }

        /// <summary>Fills Destination from this range: copies the pattern (or continues a number step for series).</summary>
        public dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault)
        {
            var src = First; var dst = Destination.First;
            for (int r = dst.R1; r <= dst.R2; r++)
                for (int c = dst.C1; c <= dst.C2; c++)
                {
                    if (src.Contains(r, c)) continue;
                    int sr = src.R1 + Mod(r - src.R1, src.Rows), sc = src.C1 + Mod(c - src.C1, src.Cols);
                    var s = Sheet.GetCell(sr, sc, false);
                    var d = Destination.Sheet.GetCell(r, c, true);
                    if (s == null) { d.Value = null; d.Formula = null; continue; }
                    d.CopyFormatsFrom(s);
                    if (Type == XlAutoFillType.xlFillFormats) continue;
                    if (!string.IsNullOrEmpty(s.Formula)) { d.Value = s.Value; SetFormula(d, FormulaShift.Shift(s.Formula, r - sr, c - sc)); }
                    else d.Value = s.Value;
                }
            Destination.Sheet.RaiseChange(Destination);
            return true;
        }

        private static int Mod(int a, int n) => ((a % n) + n) % n;

        public override string ToString() => MakeAddress(false, false, XlReferenceStyle.xlA1, false);
    }

    /// <summary>Indexer helper for Excel's indexed properties with two optional arguments (Offset[r, c], Range["A1"]).</summary>
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> _get;
        internal RangeIndexer(Func<object, object, Range> get) { _get = get; }
        public Range this[object Index1, object Index2 = null] => _get(Index1, Index2);
    }

    /// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo].</summary>
    public sealed class AddressIndexer
    {
        private readonly Range _range;
        internal AddressIndexer(Range range) { _range = range; }
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => _range.MakeAddress(RowAbsolute, ColumnAbsolute, ReferenceStyle, External);
        public override string ToString() => _range.MakeAddress(true, true, XlReferenceStyle.xlA1, false);
        public static implicit operator string(AddressIndexer a) => a?.ToString();
    }

    /// <summary>Characters[start, length].</summary>
    public sealed class CharactersIndexer
    {
        private readonly Range _range;
        internal CharactersIndexer(Range range) { _range = range; }
        public Characters this[object Start = null, object Length = null] => new Characters(_range, Start, Length);
    }

    /// <summary>The areas of a range.</summary>
    public class Areas : IEnumerable
    {
        private readonly Range _range;
        internal Areas(Range range) { _range = range; }
        public int Count => _range.AreaList.Count;
        public Range this[int Index] => new Range(_range.Sheet, _range.AreaList[Index - 1]);
        public IEnumerator GetEnumerator() => _range.AreaList.Select(a => new Range(_range.Sheet, a)).GetEnumerator();
    }

    /// <summary>Excel's error values as the interop gives them (Int32 codes).</summary>
    public static class ErrorValues
    {
        public const int Null = -2146826288, Div0 = -2146826281, Value = -2146826273, Ref = -2146826265, Name = -2146826259, Num = -2146826252, NA = -2146826246;
        private static readonly Dictionary<int, string> _text = new Dictionary<int, string>
        {
            { Null, "#NULL!" }, { Div0, "#DIV/0!" }, { Value, "#VALUE!" }, { Ref, "#REF!" }, { Name, "#NAME?" }, { Num, "#NUM!" }, { NA, "#N/A" }
        };
        public static string Text(int code) => _text.TryGetValue(code, out var s) ? s : "#VALUE!";
        public static bool TryParse(string text, out int code)
        {
            foreach (var kv in _text) if (string.Equals(kv.Value, text, StringComparison.OrdinalIgnoreCase)) { code = kv.Key; return true; }
            code = 0; return false;
        }
    }

    /// <summary>Moves relative A1 references in a formula by a row/column offset (for fills and pastes).</summary>
    internal static class FormulaShift
    {
        private static readonly Regex Ref = new Regex(@"(?<![A-Za-z0-9_])(\$?)([A-Za-z]{1,3})(\$?)(\d+)(?![A-Za-z0-9_(])");
        public static string Shift(string formula, int dr, int dc)
        {
            if (string.IsNullOrEmpty(formula) || (dr == 0 && dc == 0)) return formula;
            var parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = Ref.Replace(parts[i], m =>
                {
                    int col = A1.ColumnNumber(m.Groups[2].Value), row = int.Parse(m.Groups[4].Value);
                    if (m.Groups[1].Value == "") col += dc;
                    if (m.Groups[3].Value == "") row += dr;
                    if (col < 1 || row < 1) return "#REF!";
                    return m.Groups[1].Value + A1.ColumnName(col) + m.Groups[3].Value + row;
                });
            return string.Join("\"", parts);
        }
    }
}
