// Stand-in for the Office object model (host code, not project code): Worksheet with a sparse cell store, and its small parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The worksheet interface the code casts to.</summary>
    public partial interface _Worksheet
    {
        RangeIndexer Range { get; }
        dynamic ChartObjects(object Index = null);
    }

    /// <summary>A worksheet: cells are stored only once written.</summary>
    public partial class Worksheet : _Worksheet
    {
        internal const double DefaultColumnWidth = 8.43;
        internal const double DefaultRowHeight = 15;
        internal static readonly CellData EmptyCell = new CellData();

        private readonly Dictionary<(int r, int c), CellData> _cells = new Dictionary<(int, int), CellData>();
        internal readonly List<Rect> Merged = new List<Rect>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();
        internal readonly List<HyperlinkData> HyperlinkList = new List<HyperlinkData>();
        internal readonly List<ListObject> Tables = new List<ListObject>();
        internal readonly List<PivotTable> Pivots = new List<PivotTable>();
        internal readonly List<QueryTable> Queries = new List<QueryTable>();
        internal Range LastSelection;
        private string _name;

        internal Worksheet(Workbook workbook, string name)
        {
            Workbook = workbook;
            _name = name;
            PageSetup = new PageSetup();
            Tab = new Tab();
            Outline = new Outline(this);
        }

        internal Workbook Workbook { get; }

        public Application Application => Workbook?.Application;
        /// <summary>The workbook.</summary>
        public dynamic Parent => Workbook;
        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.Length > 31 || value.IndexOfAny(new[] { '\\', '/', '?', '*', '[', ']', ':' }) >= 0)
                    throw new System.Runtime.InteropServices.COMException("That name is not valid.", unchecked((int)0x800A03EC));
                if (Workbook != null && Workbook.SheetList.Any(s => s != this && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new System.Runtime.InteropServices.COMException("That name is already taken.", unchecked((int)0x800A03EC));
                _name = value;
            }
        }
        /// <summary>
        /// CodeName here always returns the current Name, so it follows renames; in Excel the code
        /// name stays fixed when the tab is renamed.
        /// </summary>
        public string CodeName => _name;
        /// <summary>Position in the workbook, from 1.</summary>
        public int Index => Workbook == null ? 1 : Workbook.SheetList.IndexOf(this) + 1;
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public bool DisplayPageBreaks { get; set; }
        public PageSetup PageSetup { get; }
        public Tab Tab { get; }
        public Outline Outline { get; }
        /// <summary>The sheet's AutoFilter, or null when it has none.</summary>
        public AutoFilter AutoFilter { get; internal set; }
        public bool AutoFilterMode => AutoFilter != null;

        public Range Cells => new Range(this, new Rect(1, 1, A1.MaxRows, A1.MaxCols));
        public Range Rows => new Range(this, new Rect(1, 1, A1.MaxRows, A1.MaxCols), RangeMode.Rows);
        public Range Columns => new Range(this, new Rect(1, 1, A1.MaxRows, A1.MaxCols), RangeMode.Columns);

        /// <summary>Range["A1"], Range["A1:B2"], Range["A1", "C3"], Range[cell1, cell2], or a defined name.</summary>
        public RangeIndexer Range => new RangeIndexer(GetRange);
        public Range get_Range(object Cell1, object Cell2 = null) => GetRange(Cell1, Cell2);

        internal Range GetRange(object cell1, object cell2)
        {
            Range a = cell1 as Range ?? new Range(this, ParseAreas(Convert.ToString(cell1), 1, 1));
            if (A1.IsMissing(cell2)) return a;
            Range b = cell2 as Range ?? new Range(this, ParseAreas(Convert.ToString(cell2), 1, 1));
            var r1 = a.First; var r2 = b.First;
            return new Range(this, new Rect(Math.Min(r1.R1, r2.R1), Math.Min(r1.C1, r2.C1), Math.Max(r1.R2, r2.R2), Math.Max(r1.C2, r2.C2)));
        }

        /// <summary>Parses "A1", "A1:B2,C3", "Sheet1!A1" (sheet part ignored) or a defined name; relative to (baseRow, baseCol).</summary>
        internal List<Rect> ParseAreas(string text, int baseRow, int baseCol)
        {
            var list = new List<Rect>();
            foreach (var part in (text ?? "").Split(','))
            {
                string refText = A1.SplitSheet(part, out _);
                if (A1.TryParseArea(refText, out var rect))
                {
                    list.Add(new Rect(rect.R1 + baseRow - 1, rect.C1 + baseCol - 1, rect.R2 + baseRow - 1, rect.C2 + baseCol - 1));
                    continue;
                }
                var named = Workbook?.NameList.FirstOrDefault(n => string.Equals(n.Name, part.Trim(), StringComparison.OrdinalIgnoreCase))?.RefersToRange;
                if (named != null) { list.AddRange(named.AreaList); continue; }
                throw new System.Runtime.InteropServices.COMException("Method 'Range' of object '_Worksheet' failed", unchecked((int)0x800A03EC));
            }
            return list;
        }

        /// <summary>From A1 to the last cell that holds something (A1 on an empty sheet).</summary>
        public Range UsedRange => new Range(this, UsedRect());

        internal Rect UsedRect()
        {
            if (_cells.Count == 0) return new Rect(1, 1, 1, 1);
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            foreach (var k in _cells.Keys)
            {
                r1 = Math.Min(r1, k.r); c1 = Math.Min(c1, k.c); r2 = Math.Max(r2, k.r); c2 = Math.Max(c2, k.c);
            }
            return new Rect(r1, c1, r2, c2);
        }

        internal IEnumerable<(int r, int c)> UsedRectPositions() => new Range(this, UsedRect()).Positions();

        internal CellData GetCell(int r, int c, bool create)
        {
            if (_cells.TryGetValue((r, c), out var cell)) return cell;
            if (!create) return null;
            if (r < 1 || c < 1 || r > A1.MaxRows || c > A1.MaxCols)
                throw new System.Runtime.InteropServices.COMException("Application-defined or object-defined error", unchecked((int)0x800A03EC));
            cell = new CellData();
            _cells[(r, c)] = cell;
            return cell;
        }

        internal void RemoveCell(int r, int c) => _cells.Remove((r, c));

        internal IEnumerable<(int r, int c)> StoredPositions() => _cells.Keys.ToList();

        internal IEnumerable<(int r, int c)> StoredPositionsIn(Rect a)
            => _cells.Keys.Where(k => a.Contains(k.r, k.c)).OrderBy(k => k.r).ThenBy(k => k.c).ToList();

        internal double RowHeightOf(int r) => HiddenRows.Contains(r) ? 0 : RowHeights.TryGetValue(r, out var h) ? h : DefaultRowHeight;
        internal double ColumnWidthOf(int c) => ColumnWidths.TryGetValue(c, out var w) ? w : DefaultColumnWidth;
        private double ColumnPoints(int c) => HiddenColumns.Contains(c) ? 0 : ColumnWidthOf(c) * 48.0 / DefaultColumnWidth;

        internal double ColumnLeft(int c)
        {
            double x = 0;
            for (int i = 1; i < c; i++) x += ColumnPoints(i);
            return x;
        }

        internal double RowTop(int r)
        {
            double y = (r - 1) * DefaultRowHeight;
            foreach (var kv in RowHeights) if (kv.Key < r) y += kv.Value - DefaultRowHeight;
            foreach (var h in HiddenRows) if (h < r) y -= RowHeights.TryGetValue(h, out var hh) ? hh : DefaultRowHeight;
            return y;
        }

        internal Rect? MergedAt(int r, int c)
        {
            foreach (var m in Merged) if (m.Contains(r, c)) return m;
            return null;
        }

        internal void Merge(Rect a)
        {
            Merged.RemoveAll(m => m.Intersects(a));
            if (a.CellCount > 1) Merged.Add(a);
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                    if (r != a.R1 || c != a.C1)
                    {
                        var cell = GetCell(r, c, false);
                        if (cell != null) { cell.Value = null; cell.Formula = null; }
                    }
        }

        internal void UnMerge(Rect a) => Merged.RemoveAll(m => m.Intersects(a));

        /// <summary>Moves cells at and below row in columns c1..c2 by count rows (negative deletes).</summary>
        internal void ShiftRows(int row, int count, int c1, int c2)
        {
            var moved = new Dictionary<(int, int), CellData>();
            foreach (var kv in _cells.ToList())
            {
                var (r, c) = kv.Key;
                if (c < c1 || c > c2 || r < row) continue;
                _cells.Remove(kv.Key);
                if (count < 0 && r < row - count) continue;
                moved[(r + count, c)] = kv.Value;
            }
            foreach (var kv in moved) _cells[kv.Key] = kv.Value;
            if (c1 == 1 && c2 == A1.MaxCols)
            {
                ShiftKeys(RowHeights, row, count);
                var hidden = HiddenRows.ToList(); HiddenRows.Clear();
                foreach (var h in hidden) { if (h < row) HiddenRows.Add(h); else if (count > 0 || h >= row - count) HiddenRows.Add(h + count); }
            }
        }

        /// <summary>Moves cells at and right of col in rows r1..r2 by count columns (negative deletes).</summary>
        internal void ShiftColumns(int col, int count, int r1, int r2)
        {
            var moved = new Dictionary<(int, int), CellData>();
            foreach (var kv in _cells.ToList())
            {
                var (r, c) = kv.Key;
                if (r < r1 || r > r2 || c < col) continue;
                _cells.Remove(kv.Key);
                if (count < 0 && c < col - count) continue;
                moved[(r, c + count)] = kv.Value;
            }
            foreach (var kv in moved) _cells[kv.Key] = kv.Value;
            if (r1 == 1 && r2 == A1.MaxRows)
            {
                ShiftKeys(ColumnWidths, col, count);
                var hidden = HiddenColumns.ToList(); HiddenColumns.Clear();
                foreach (var h in hidden) { if (h < col) HiddenColumns.Add(h); else if (count > 0 || h >= col - count) HiddenColumns.Add(h + count); }
            }
        }

        private static void ShiftKeys(Dictionary<int, double> d, int from, int count)
        {
            var items = d.ToList(); d.Clear();
            foreach (var kv in items)
            {
                if (kv.Key < from) d[kv.Key] = kv.Value;
                else if (count > 0 || kv.Key >= from - count) d[kv.Key + count] = kv.Value;
            }
        }

        /// <summary>Ctrl+arrow from a cell.</summary>
        internal Range EndFrom(int r, int c, XlDirection d)
        {
            int dr = d == XlDirection.xlDown ? 1 : d == XlDirection.xlUp ? -1 : 0;
            int dc = d == XlDirection.xlToRight ? 1 : d == XlDirection.xlToLeft ? -1 : 0;
            bool Filled(int rr, int cc) => GetCell(rr, cc, false)?.HasContent == true;
            bool In(int rr, int cc) => rr >= 1 && cc >= 1 && rr <= A1.MaxRows && cc <= A1.MaxCols;
            int nr = r + dr, nc = c + dc;
            if (!In(nr, nc)) return new Range(this, new Rect(r, c, r, c));
            if (Filled(r, c) && Filled(nr, nc))
            {
                while (In(nr + dr, nc + dc) && Filled(nr + dr, nc + dc)) { nr += dr; nc += dc; }
            }
            else
            {
                while (In(nr, nc) && !Filled(nr, nc)) { nr += dr; nc += dc; }
                if (!In(nr, nc)) { nr -= dr; nc -= dc; }
            }
            return new Range(this, new Rect(nr, nc, nr, nc));
        }

        internal static List<Rect> MergeRects(List<Rect> cells)
        {
            // join horizontally adjacent single cells of a row into runs
            var runs = new List<Rect>();
            foreach (var g in cells.OrderBy(x => x.R1).ThenBy(x => x.C1).GroupBy(x => x.R1))
            {
                Rect? cur = null;
                foreach (var x in g)
                {
                    if (cur.HasValue && cur.Value.C2 + 1 == x.C1) cur = new Rect(cur.Value.R1, cur.Value.C1, x.R2, x.C2);
                    else { if (cur.HasValue) runs.Add(cur.Value); cur = x; }
                }
                if (cur.HasValue) runs.Add(cur.Value);
            }
            // join runs with the same columns on consecutive rows
            var result = new List<Rect>();
            foreach (var r in runs)
            {
                int i = result.FindIndex(x => x.C1 == r.C1 && x.C2 == r.C2 && x.R2 + 1 == r.R1);
                if (i >= 0) result[i] = new Rect(result[i].R1, r.C1, r.R2, r.C2); else result.Add(r);
            }
            return result;
        }

        internal void RaiseChange(Range target) => Application?.OnSheetChange(this, target);

        /// <summary>Makes this the active sheet (SheetDeactivate/SheetActivate are raised).</summary>
        public void Activate()
        {
            Workbook?.Activate();
            Workbook?.SetActiveSheet(this);
        }

        /// <summary>
        /// The Replace argument is ignored here and the sheet just becomes active; in Excel,
        /// Replace set to false adds the sheet to the current sheet selection instead of replacing
        /// it.
        /// </summary>
        public void Select(object Replace = null) => Activate();

        /// <summary>Deletes the sheet (the last visible one cannot go).</summary>
        public void Delete()
        {
            if (Workbook == null) return;
            if (Workbook.SheetList.Count(s => s.Visible == XlSheetVisibility.xlSheetVisible && s != this) == 0)
                throw new System.Runtime.InteropServices.COMException("A workbook must contain at least one visible worksheet.", unchecked((int)0x800A03EC));
            Workbook.RemoveSheet(this);
        }

        /// <summary>Moves the sheet before or after another sheet of the same workbook.</summary>
        public void Move(object Before = null, object After = null)
        {
            // With neither Before nor After, this stub moves the sheet to the end of its own
            // workbook, while Excel moves it into a new workbook.
            if (Workbook == null) return;
            var list = Workbook.SheetList;
            list.Remove(this);
            if (Before is Worksheet b) list.Insert(list.IndexOf(b), this);
            else if (After is Worksheet a) list.Insert(list.IndexOf(a) + 1, this);
            else list.Add(this);
        }

        /// <summary>Copies the sheet into the same workbook before or after another sheet.</summary>
        public void Copy(object Before = null, object After = null)
        {
            // With neither Before nor After, this stub adds the copy to the same workbook, while
            // Excel puts it in a new workbook; the copy also takes only cells, merged areas, row
            // heights and column widths, not hidden rows or columns, hyperlinks, tables or page
            // setup as Excel does.
            if (Workbook == null) return;
            var copy = Workbook.AddSheet(Workbook.UniqueSheetName(Name + " (2)"), Before as Worksheet, After as Worksheet);
            foreach (var kv in _cells) copy._cells[kv.Key] = kv.Value.Clone();
            copy.Merged.AddRange(Merged);
            foreach (var kv in RowHeights) copy.RowHeights[kv.Key] = kv.Value;
            foreach (var kv in ColumnWidths) copy.ColumnWidths[kv.Key] = kv.Value;
        }

        /// <summary>Pastes the clipboard at Destination or at the selection.</summary>
        public void Paste(object Destination = null, object Link = null)
        {
            Range dest = Destination as Range;
            if (dest == null && Application?.Selection is Range sel && sel.Sheet == this) dest = sel;
            if (dest == null) dest = new Range(this, new Rect(1, 1, 1, 1));
            if (StandInClipboard.Cells != null && StandInClipboard.Kind == ClipboardKind.Cells && A1.Flag(Link, false) && StandInClipboard.Source is Range src)
                PasteLinks(src, dest);
            else if (StandInClipboard.Cells != null && StandInClipboard.Kind == ClipboardKind.Cells)
                StandInClipboard.Cells.PasteInto(dest, XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
            else
                PasteObject(dest);
        }

        /// <summary>Paste Link: each cell gets a formula referring to its source cell ($A$1, Sheet!$A$1, [Book]Sheet!$A$1).</summary>
        private void PasteLinks(Range source, Range dest)
        {
            var s = source.First;
            string prefix = "";
            if (source.Sheet.Workbook != Workbook) prefix = "[" + source.Sheet.Workbook?.Name + "]" + source.Sheet.Name;
            else if (source.Sheet != this) prefix = source.Sheet.Name;
            if (prefix != "")
            {
                bool plain = System.Text.RegularExpressions.Regex.IsMatch(prefix, @"^[\[\]A-Za-z0-9_.]+$");
                prefix = (plain ? prefix : "'" + prefix.Replace("'", "''") + "'") + "!";
            }
            for (int r = 0; r < s.Rows; r++)
                for (int c = 0; c < s.Cols; c++)
                {
                    var cell = GetCell(dest.First.R1 + r, dest.First.C1 + c, true);
                    cell.Value = source.Sheet.GetCell(s.R1 + r, s.C1 + c, false)?.Value;
                    Microsoft.Office.Interop.Excel.Range.SetFormula(cell, "=" + prefix + A1.Cell(s.R1 + r, s.C1 + c, true, true));
                }
            RaiseChange(new Range(this, new Rect(dest.First.R1, dest.First.C1, dest.First.R1 + s.Rows - 1, dest.First.C1 + s.Cols - 1)));
        }

        /// <summary>Pastes a picture or an object from the clipboard (stubs-chart hooks its shapes in here).</summary>
        partial void PasteObjectPart(Range destination, ref bool done);

        private void PasteObject(Range destination)
        {
            bool done = false;
            PasteObjectPart(destination, ref done);
            if (!done && StandInClipboard.Kind == ClipboardKind.Empty)
                throw new System.Runtime.InteropServices.COMException("Paste method of Worksheet class failed", unchecked((int)0x800A03EC));
        }

        public Comments Comments => new Comments(this);
        public Hyperlinks Hyperlinks => new Hyperlinks(this, null);
        public ListObjects ListObjects => new ListObjects(this);
        public QueryTables QueryTables => new QueryTables(this);

        /// <summary>The pivot tables (a collection), or one of them by index or name.</summary>
        public dynamic PivotTables(object Index = null)
        {
            var all = new PivotTables(this);
            if (A1.IsMissing(Index)) return all;
            return all.Item(Index);
        }

        /// <summary>Sparkline groups: the stand-in keeps none.</summary>
        public SparklineGroups SparklineGroups { get; } = new SparklineGroups();

        /// <summary>
        /// Does nothing in this stub, while Excel recalculates the formulas of the sheet.
        /// </summary>
        public void Calculate() { }

        dynamic _Worksheet.ChartObjects(object Index) => ((dynamic)this).ChartObjects(Index);

        public override string ToString() => Name;
    }

    public class PageSetup
    {
        public string PrintArea { get; set; } = "";
        public string PrintTitleRows { get; set; } = "";
        public string PrintTitleColumns { get; set; } = "";
        public dynamic Zoom { get; set; } = 100;
        public dynamic FitToPagesWide { get; set; } = 1;
        public dynamic FitToPagesTall { get; set; } = 1;
        public int Orientation { get; set; } = 1;
    }

    public class Tab
    {
        public dynamic Color { get; set; } = false;
        public dynamic ColorIndex { get; set; } = (int)XlColorIndex.xlColorIndexNone;
    }

    /// <summary>Outline levels of a sheet: ShowLevels is remembered and shows or hides the grouped rows and columns.</summary>
    public partial class Outline
    {
        public int RowLevels { get; private set; }
        public int ColumnLevels { get; private set; }
        public dynamic ShowLevels(object RowLevels = null, object ColumnLevels = null)
        {
            if (!A1.IsMissing(RowLevels)) this.RowLevels = Convert.ToInt32(RowLevels);
            if (!A1.IsMissing(ColumnLevels)) this.ColumnLevels = Convert.ToInt32(ColumnLevels);
            if (!A1.IsMissing(RowLevels)) Show(false, this.RowLevels);
            if (!A1.IsMissing(ColumnLevels)) Show(true, this.ColumnLevels);
            return true;
        }
    }

    public class AutoFilter
    {
        internal AutoFilter(Range range) { Range = range; }
        public Range Range { get; }
        public bool FilterMode { get; set; }
    }

    internal sealed class HyperlinkData
    {
        public Rect Where;
        public string Address = "", SubAddress = "", TextToDisplay = "", ScreenTip = "";
    }

    public class Hyperlink
    {
        private readonly Worksheet _sheet;
        internal readonly HyperlinkData Data;
        internal Hyperlink(Worksheet sheet, HyperlinkData data) { _sheet = sheet; Data = data; }
        public string Address { get => Data.Address; set => Data.Address = value ?? ""; }
        public string SubAddress { get => Data.SubAddress; set => Data.SubAddress = value ?? ""; }
        public string TextToDisplay { get => Data.TextToDisplay; set => Data.TextToDisplay = value ?? ""; }
        public string ScreenTip { get => Data.ScreenTip; set => Data.ScreenTip = value ?? ""; }
        public string Name => Data.TextToDisplay;
        public Range Range => new Range(_sheet, Data.Where);
        public void Delete() => _sheet.HyperlinkList.Remove(Data);
    }

    /// <summary>Hyperlinks of a sheet, or of the cells of a range.</summary>
    public class Hyperlinks : IEnumerable
    {
        private readonly Worksheet _sheet;
        private readonly Range _within;
        internal Hyperlinks(Worksheet sheet, Range within) { _sheet = sheet; _within = within; }
        private List<HyperlinkData> List() => _sheet.HyperlinkList.Where(h => _within == null || _within.AreaList.Any(a => a.Intersects(h.Where))).ToList();
        public int Count => List().Count;
        public Hyperlink this[int Index] => new Hyperlink(_sheet, List()[Index - 1]);
        public IEnumerator GetEnumerator() => List().Select(h => new Hyperlink(_sheet, h)).GetEnumerator();
        public Hyperlink Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            var r = Anchor as Range ?? _within;
            var d = new HyperlinkData
            {
                Where = r.First, Address = Address ?? "",
                SubAddress = A1.IsMissing(SubAddress) ? "" : Convert.ToString(SubAddress),
                ScreenTip = A1.IsMissing(ScreenTip) ? "" : Convert.ToString(ScreenTip),
                TextToDisplay = A1.IsMissing(TextToDisplay) ? Address ?? "" : Convert.ToString(TextToDisplay)
            };
            _sheet.HyperlinkList.RemoveAll(h => h.Where.Equals(d.Where));
            _sheet.HyperlinkList.Add(d);
            return new Hyperlink(_sheet, d);
        }
        public void Delete() { foreach (var h in List()) _sheet.HyperlinkList.Remove(h); }
    }

    public class ListRows
    {
        private readonly ListObject _table;
        internal ListRows(ListObject table) { _table = table; }
        public int Count => Math.Max(0, _table.Area.Rows - 1);
    }

    /// <summary>A table (list object) of a sheet.</summary>
    public class ListObject
    {
        private readonly Worksheet _sheet;
        internal Rect Area;
        internal ListObject(Worksheet sheet, string name, Rect area) { _sheet = sheet; Name = name; Area = area; }
        public string Name { get; set; }
        public string DisplayName { get => Name; set => Name = value; }
        public Range Range => new Range(_sheet, Area);
        public Range DataBodyRange => Area.Rows > 1 ? new Range(_sheet, new Rect(Area.R1 + 1, Area.C1, Area.R2, Area.C2)) : null;
        public Range HeaderRowRange => new Range(_sheet, new Rect(Area.R1, Area.C1, Area.R1, Area.C2));
        public ListRows ListRows => new ListRows(this);
        public void Delete() => _sheet.Tables.Remove(this);
    }

    public class ListObjects : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal ListObjects(Worksheet sheet) { _sheet = sheet; }
        public int Count => _sheet.Tables.Count;
        /// <summary>
        /// An unknown name or an out-of-range number fails here with a .NET exception from First or
        /// the list indexer, not with the COMException Excel raises.
        /// </summary>
        public ListObject this[object Index] => Index is string s ? _sheet.Tables.First(t => t.Name == s) : _sheet.Tables[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => _sheet.Tables.ToList().GetEnumerator();
        public ListObject Add(object SourceType = null, object Source = null, object LinkSource = null, object XlListObjectHasHeaders = null, object Destination = null)
        {
            // SourceType, LinkSource, XlListObjectHasHeaders and Destination are ignored in this
            // stub: the table covers the first area of Source, or the used range, and its top row
            // is always taken as the header row.
            var r = Source as Range ?? _sheet.UsedRange;
            var t = new ListObject(_sheet, "Table" + (_sheet.Tables.Count + 1), r.First);
            _sheet.Tables.Add(t);
            return t;
        }
    }

    public class PivotTable
    {
        private readonly Worksheet _sheet;
        internal Rect Area;
        internal PivotTable(Worksheet sheet, string name, Rect area) { _sheet = sheet; Name = name; Area = area; }
        public string Name { get; set; }
        public Range TableRange1 => new Range(_sheet, Area);
        /// <summary>
        /// TableRange2 is the same area as TableRange1 here; in Excel TableRange2 also takes in the
        /// page fields.
        /// </summary>
        public Range TableRange2 => new Range(_sheet, Area);
    }

    public class PivotTables : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal PivotTables(Worksheet sheet) { _sheet = sheet; }
        public int Count => _sheet.Pivots.Count;
        public PivotTable Item(object Index) => Index is string s ? _sheet.Pivots.First(p => p.Name == s) : _sheet.Pivots[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => _sheet.Pivots.ToList().GetEnumerator();
    }

    public class QueryTable
    {
        private readonly Worksheet _sheet;
        internal Rect Area;
        internal QueryTable(Worksheet sheet, string name, string connection, Rect area) { _sheet = sheet; Name = name; Connection = connection; Area = area; }
        public string Name { get; set; }
        public dynamic Connection { get; set; }
        public Range ResultRange => new Range(_sheet, Area);
        public void Delete() => _sheet.Queries.Remove(this);
    }

    public class QueryTables : IEnumerable
    {
        private readonly Worksheet _sheet;
        internal QueryTables(Worksheet sheet) { _sheet = sheet; }
        public int Count => _sheet.Queries.Count;
        public QueryTable this[object Index] => Index is string s ? _sheet.Queries.First(q => q.Name == s) : _sheet.Queries[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => _sheet.Queries.ToList().GetEnumerator();
    }

    /// <summary>An empty sparkline-group collection (Count 0, Item[i]).</summary>
    public class SparklineGroups : IEnumerable
    {
        private readonly List<object> _groups = new List<object>();
        public int Count => _groups.Count;
        public ItemIndexer Item => new ItemIndexer(_groups);
        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
    }

    /// <summary>Item[i] from 1 over a list.</summary>
    public sealed class ItemIndexer
    {
        private readonly IList<object> _items;
        internal ItemIndexer(IList<object> items) { _items = items; }
        public dynamic this[object Index] => _items[Convert.ToInt32(Index) - 1];
    }
}
