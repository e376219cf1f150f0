using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// "Git blame" for models: paints cells so the spreadsheet itself reveals its own structure and risk,
    /// inspired by consistent vs. one-off formula analysis and by dependency analysis
    /// (which cells drive the most downstream cells).
    /// Every visualization is fully undoable via <see cref="ClearVisualization"/>.
    /// </summary>
    public class VisualizationService
    {
        private readonly Excel.Application _app;
        private const int XlNone = -4142;
        private const int RangeExpandCap = 4096;       // max cells expanded per range reference
        private const long AttributionBudget = 2000000; // max reference->cell increments during a count pass
        private const long SheetCellCap = 300000;       // max UsedRange cells processed per sheet
        private const int ReachNodeCap = 15000;          // max formula cells for the transitive-reach graph

        // Coloring palette
        private static readonly Color HeatLo = Color.FromArgb(253, 235, 210);
        private static readonly Color HeatHi = Color.FromArgb(237, 154, 58);
        private static readonly Color Accent = Color.FromArgb(200, 120, 30);
        private static readonly Color CatInput = Color.FromArgb(203, 221, 240);
        private static readonly Color CatFormula = Color.FromArgb(231, 236, 241);
        private static readonly Color CatLink = Color.FromArgb(214, 238, 222);
        private static readonly Color CatExternal = Color.FromArgb(230, 218, 240);
        private static readonly Color CatText = Color.FromArgb(236, 236, 236);
        private static readonly Color FlowLine = Color.FromArgb(46, 109, 180);
        private static readonly Color FlowBg = Color.FromArgb(255, 255, 255);
        private static readonly Color FlowBreak = Color.FromArgb(224, 108, 92);
        private static readonly Color[] GroupPalette = new[]
        {
            Color.FromArgb(191, 215, 234), Color.FromArgb(201, 228, 202), Color.FromArgb(242, 226, 196),
            Color.FromArgb(228, 203, 228), Color.FromArgb(204, 229, 232), Color.FromArgb(240, 211, 201),
            Color.FromArgb(217, 210, 236), Color.FromArgb(221, 231, 204),
        };

        private readonly Dictionary<string, SheetSnapshot> _snapshots = new Dictionary<string, SheetSnapshot>();

        /// <summary>The metric used by <see cref="ShowDependencyDensity"/>.</summary>
        public DependencyMetric Metric { get; set; }

        /// <summary>When true, analysis/visualization covers every visible sheet in the workbook; otherwise just the active sheet.</summary>
        public bool WholeWorkbook { get; set; }

        /// <summary>True while any visualization is showing (so the ribbon can offer "Remove Visualization").</summary>
        public bool HasActiveVisualization { get { return _snapshots.Count > 0; } }

        /// <summary>Label of the active visualization's legend (null when none). Read by the formatting dock panel.</summary>
        public string LegendTitle { get; private set; }

        /// <summary>Active visualization's legend entries: (swatch color, meaning). Empty when no visualization.</summary>
        public List<(Color Color, string Label)> Legend { get; private set; }

        private void SetLegend(string title, params (Color Color, string Label)[] items)
        {
            LegendTitle = title;
            // Items are copied into a new list, so later calls replace the legend rather than add
            // to it.
            Legend = new List<(Color, string)>(items);
        }

        private struct CellKey : IEquatable<CellKey>
        {
            public readonly string Sheet;
            public readonly int Row, Col;
            public CellKey(string sheet, int row, int col) { Sheet = sheet; Row = row; Col = col; }
            /// <summary>
            /// Sheet names compare case-insensitively, as Excel does, so references typed in
            /// another case hit the same key.
            /// </summary>
            public bool Equals(CellKey o) { return Row == o.Row && Col == o.Col && string.Equals(Sheet, o.Sheet, StringComparison.OrdinalIgnoreCase); }
            public override bool Equals(object o) { return o is CellKey && Equals((CellKey)o); }
            /// <summary>
            /// The hash matches Equals by hashing the sheet name case-insensitively. Row*65536+Col
            /// mixes the row and column, and overlaps are resolved by Equals.
            /// </summary>
            public override int GetHashCode() { return ((Sheet == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Sheet)) * 397) ^ (Row * 65536 + Col); }
        }

        private class SheetGrid
        {
            public Excel.Worksheet Ws;
            public string Name;
            public int StartRow, StartCol, Rows, Cols;       // UsedRange placement (1-based within sheet)
            public object[,] Formula, Value, R1C1, Fmt;
        }

        private class SheetSnapshot
        {
            public string SheetName;
            public string WorkbookName;
            /// <summary>
            /// The same list that was painted, kept so an empty-scope restore can reset exactly
            /// these cells.
            /// </summary>
            public List<string> Colored = new List<string>();    // every address we changed
            /// <summary>
            /// When true, OldColor and OldNone stay null.
            /// </summary>
            public bool ScopeWasEmpty;                            // truly no fill anywhere -> clear back to none
            public Dictionary<string, int> OldColor;          // addr -> prior fill color
            public HashSet<string> OldNone;                   // addr where prior was "no fill"
        }

        // ================================================================
        //  Construction
        // ================================================================

        public VisualizationService(Excel.Application app)
        {
            _app = app ?? throw new ArgumentNullException("app");
        }

        // ================================================================
        //  Scope + performance scaffolding
        // ================================================================

        /// <summary>Total populated-range cell count across the analysis scope — used to warn before heavy jobs run.</summary>
        public long EstimateScopeCellCount()
        {
            long total = 0;
            try
            {
                foreach (Excel.Worksheet ws in ScopeSheets())
                {
                    try
                    {
                        Excel.Range used = ws.UsedRange;
                        // Rows times columns of the used range counts blank cells inside it too.
                        if (used != null) total += (long)used.Rows.Count * used.Columns.Count;
                    }
                    catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// "Cockpit" view: color every formula cell by how much downstream work depends on it (blast radius).
        /// Shifts the question from "what is this formula?" to "which cells are risky / bottlenecks?".
        /// Uses the chosen <see cref="Metric"/>; reach metrics fall back to direct-dependent counts when the
        /// model is too large or circular.
        /// </summary>
        public void ShowDependencyDensity(IVizProgress progress = null)
        {
            // Clears first because the snapshot logic reads current fills. Painting over an
            // existing overlay would record overlay colours as the "prior" state, and undo would
            // then restore the overlay.
            ClearVisualization();                       // analysis must reflect the source model, not a prior overlay
            List<Excel.Worksheet> sheets = ScopeSheets();
            HashSet<CellKey> formulaCells;
            Dictionary<CellKey, int> directCounts = ComputeDirectCounts(sheets, progress, out formulaCells);
            if (Cancelled(progress)) return;

            Dictionary<CellKey, long> metric = directCounts.ToDictionary(kv => kv.Key, kv => (long)kv.Value);
            string note = null;
            if (Metric != DependencyMetric.Direct)
            {
                Dictionary<CellKey, long> reach = TryComputeReach(sheets, formulaCells, progress, out note);
                // A null reach means too large, circular or failed. The note explains why, and is
                // appended to the status text.
                if (reach != null) metric = reach;      // null -> fall back to direct counts
            }

            var fast = BeginFast();
            try
            {
                int done = 0;
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) break;
                    if (progress != null) progress.Report(string.Format("Shading {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count);

                    var byColor = new Dictionary<int, List<string>>();
                    // The 95th percentile is taken per sheet, so each sheet's shading is relative
                    // to its own values, not the whole workbook.
                    long p95 = Percentile(metric.Where(kv => kv.Key.Sheet == ws.Name).Select(kv => kv.Value), 0.95);
                    // Keeps HeatBucket's cap at 1 or more. A cap of 1 shades every positive cell
                    // at the top bucket.
                    if (p95 < 1) p95 = 1;
                    foreach (var kv in metric)
                    {
                        // Iterates the whole metric map for every sheet, keeping only this sheet's
                        // keys. Zero counts are left unpainted.
                        if (kv.Key.Sheet != ws.Name || kv.Value <= 0) continue;
                        int ole = ColorToOle(HeatBucket(kv.Value, p95));
                        AddAddr(byColor, ole, A1(kv.Key.Row, kv.Key.Col));
                    }
                    ApplyToSheet(ws, byColor);
                }

                long max = metric.Count == 0 ? 0 : metric.Values.Max();
                SetLegend("Dependency Density — " + MetricLabel(),
                    (HeatColor(0.18), "Few dependents"), (HeatColor(0.55), "Some dependents"), (HeatColor(1.0), "Many — key driver"));
                SetStatus(string.Format("Dependency Density ({0}): {1:N0} cells, max {2:N0} dependents.",
                    MetricLabel(), metric.Count(kv => kv.Value > 0), max) + note);
            }
            finally { EndFast(fast); }
        }

        /// <summary>
        /// Highlight structure and author intent: cells that share the same relative formula pattern
        /// are one group (so the builder's pattern pops out), while one-off formulas — likely part of
        /// a pattern but broken, i.e. the Uniformulas "inconsistent formula" signal — stand out in amber.
        /// </summary>
        public void ShowUniformulas(IVizProgress progress = null)
        {
            ClearVisualization();
            List<Excel.Worksheet> sheets = ScopeSheets();
            var fast = BeginFast();
            try
            {
                int done = 0, oneOffs = 0, groupsBig = 0;
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) break;
                    if (progress != null) progress.Report(string.Format("Grouping formulas on {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count);

                    SheetGrid grid = ReadSheet(ws, needValue: false, needR1C1: true, needFmt: false);
                    if (grid == null || grid.R1C1 == null) continue;

                    // group formula cells by their R1C1 pattern string
                    var groups = new Dictionary<string, List<CellKey>>(StringComparer.Ordinal);
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            string f = grid.R1C1[r, c] as string;
                            // Array and plain formula text both start with '='. Constants are
                            // skipped.
                            if (string.IsNullOrEmpty(f) || f[0] != '=') continue;
                            List<CellKey> list;
                            if (!groups.TryGetValue(f, out list)) { list = new List<CellKey>(); groups[f] = list; }
                            list.Add(new CellKey(ws.Name, grid.StartRow + r - 1, grid.StartCol + c - 1));
                        }

                    var byColor = new Dictionary<int, List<string>>();
                    int rank = 0;
                    // The largest groups take palette colours first. Colours repeat after eight
                    // groups, so equal colours do not always mean the same formula.
                    foreach (List<CellKey> g in groups.Values.OrderByDescending(g => g.Count))
                    {
                        Color color;
                        // A formula appearing once on the sheet, compared as R1C1 text across the
                        // whole sheet rather than by neighbours, is a one-off.
                        if (g.Count == 1) { color = Accent; oneOffs++; }                                  // unique / inconsistent
                        else { color = GroupPalette[rank++ % GroupPalette.Length]; groupsBig++; }         // shared pattern
                        int ole = ColorToOle(color);
                        foreach (CellKey k in g) AddAddr(byColor, ole, A1(k.Row, k.Col));
                    }
                    ApplyToSheet(ws, byColor);
                }

                SetLegend("Uniformulas",
                    (GroupPalette[0], "Shared formula pattern (same color = same relative formula)"),
                    (Accent, "One-off / inconsistent formula"));
                SetStatus(string.Format("Uniformulas: {0:N0} consistent formula groups, {1:N0} one-off formulas highlighted in amber.", groupsBig, oneOffs));
            }
            finally { EndFast(fast); }
        }

        /// <summary>
        /// Color every cell by what it IS: input (hardcoded number, editable), formula, link to another
        /// sheet, link to another workbook, or plain text/label — plus unused inputs (nothing depends on
        /// them) in amber.
        /// </summary>
        public void ShowFunctionalMap(IVizProgress progress = null)
        {
            ClearVisualization();
            List<Excel.Worksheet> sheets = ScopeSheets();
            HashSet<CellKey> unused;
            // The formula-cell set is not used here; only the direct counts are needed to find
            // inputs nothing refers to.
            Dictionary<CellKey, int> directCounts = ComputeDirectCounts(sheets, progress, out unused);
            if (Cancelled(progress)) return;

            var fast = BeginFast();
            try
            {
                int done = 0, unusedInputs = 0;
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) break;
                    if (progress != null) progress.Report(string.Format("Mapping {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count);

                    SheetGrid grid = ReadSheet(ws, needValue: true, needR1C1: false, needFmt: false);
                    if (grid == null || grid.Formula == null || grid.Value == null) continue;

                    var byColor = new Dictionary<int, List<string>>();
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            string f = grid.Formula[r, c] as string;
                            object val = grid.Value[r, c];
                            Color color;
                            // Formula cells are classified from their A1 text. An external
                            // reference wins over an other-sheet reference.
                            if (!string.IsNullOrEmpty(f) && f[0] == '=') color = ClassifyFormula(f, ws.Name);
                            else if (val is double)
                            {
                                int row = grid.StartRow + r - 1, col = grid.StartCol + c - 1; int dc;
                                // A number is an unused input when no formula in scope refers to
                                // it, or when it was never counted because the attribution budget
                                // ran out or its range was too large.
                                if (!(directCounts.TryGetValue(new CellKey(ws.Name, row, col), out dc) && dc > 0)) { color = Accent; unusedInputs++; }
                                else color = CatInput;
                            }
                            else
                            {
                                string text = val as string;
                                // Empty cells and non-text values that are not numbers, such as
                                // booleans and errors, are left unpainted.
                                if (text != null && text.Length > 0) color = CatText; else continue;
                            }
                            AddAddr(byColor, ColorToOle(color), A1(grid.StartRow + r - 1, grid.StartCol + c - 1));
                        }
                    ApplyToSheet(ws, byColor);
                }

                SetLegend("Functional Map",
                    (CatInput, "Input (hardcoded number)"), (CatFormula, "Formula"), (CatLink, "Link to another sheet"),
                    (CatExternal, "Link to another workbook"), (CatText, "Text / label"), (Accent, "Unused input (no dependents)"));
                SetStatus(string.Format("Functional Map: inputs (blue), formulas (grey), links (green), external (purple), text (light grey). {0:N0} unused inputs flagged in amber.", unusedInputs));
            }
            finally { EndFast(fast); }
        }

        /// <summary>
        /// Shade numeric cells by magnitude (an orange runway easing toward deeper orange) using a
        /// log scale (financial values span orders of magnitude; log compensates for outliers),
        /// so the biggest numbers stand out. Ignores dates (serial
        /// numbers would dominate and aren't "value").
        /// </summary>
        public void ShowMagnitudeMap(IVizProgress progress = null)
        {
            ClearVisualization();
            List<Excel.Worksheet> sheets = ScopeSheets();
            var fast = BeginFast();
            try
            {
                var grids = new List<SheetGrid>();
                var absVals = new List<double>();
                int done = 0;
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) break;
                    // The progress total is twice the sheet count because there are two passes,
                    // read then shade.
                    if (progress != null) progress.Report(string.Format("Reading {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count * 2);
                    SheetGrid grid = ReadSheet(ws, needValue: true, needR1C1: false, needFmt: true);   // need dates too
                    if (grid == null || grid.Value == null) continue;
                    grids.Add(grid);
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            object val = grid.Value[r, c];
                            if (val is double)
                            {
                                double d = (double)val;
                                // Zeros and date-formatted numbers are left out of both the
                                // percentile and the shading, so they stay unpainted.
                                if (d != 0 && !IsDateFormatAt(grid, r, c)) absVals.Add(Math.Abs(d));
                            }
                        }
                }

                // The 95th percentile is the ceiling, so a few huge values saturate rather than
                // compress everything else into pale shades.
                double p95 = PercentileD(absVals, 0.95);              // robust ceiling; far outliers saturate
                if (p95 <= 0) p95 = 1;
                double logDenom = Math.Log(1.0 + p95);

                done = 0;
                foreach (SheetGrid grid in grids)
                {
                    if (Cancelled(progress)) break;
                    if (progress != null) progress.Report(string.Format("Shading {0} ({1}/{2})", grid.Name, ++done, grids.Count), sheets.Count + done, sheets.Count * 2);
                    var byColor = new Dictionary<int, List<string>>();
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            object val = grid.Value[r, c];
                            if (!(val is double)) continue;
                            double d = (double)val;
                            if (d == 0 || IsDateFormatAt(grid, r, c)) continue;
                            // Log scale against the ceiling. For example, with p95 = 1,000,000, a
                            // value of 1,000 gives log(1001)/log(1000001) ≈ 0.5.
                            double n = logDenom <= 0 ? 1 : Math.Log(1.0 + Math.Abs(d)) / logDenom;
                            // Rounds to eighths (0, 1/7 … 1), so cells share a few colours and
                            // chunk well. Values above p95 clamp to 1.
                            Color color = HeatColor(Math.Round(Clamp01(n) * 7.0) / 7.0);
                            int ole = ColorToOle(color);
                            AddAddr(byColor, ole, A1(grid.StartRow + r - 1, grid.StartCol + c - 1));
                        }
                    ApplyToSheet(grid.Ws, byColor);
                }

                SetLegend("Magnitude Map",
                    (HeatColor(0.18), "Smaller magnitude"), (HeatColor(0.55), "Medium"), (HeatColor(1.0), "Larger magnitude"));
                SetStatus(string.Format("Magnitude Map: {0:N0} numeric cells shaded by magnitude (log scale; dates excluded).", absVals.Count));
            }
            finally { EndFast(fast); }
        }

        /// <summary>
        /// Key-inputs driver map: shade every input (hardcoded number) by how many formula cells it
        /// drives, using the reach of <see cref="Metric"/> (direct counts when the model is too large
        /// or circular), so the inputs the model hangs on stand out.
        /// </summary>
        public void ShowKeyInputsDriver(IVizProgress progress = null)
        {
            ClearVisualization();
            List<Excel.Worksheet> sheets = ScopeSheets();
            HashSet<CellKey> formulaCells;
            Dictionary<CellKey, int> directCounts = ComputeDirectCounts(sheets, progress, out formulaCells);
            if (Cancelled(progress)) return;
            string note;
            Dictionary<CellKey, long> influence = TryComputeReach(sheets, formulaCells, progress, out note)
                ?? directCounts.ToDictionary(kv => kv.Key, kv => (long)kv.Value);

            var fast = BeginFast();
            try
            {
                var inputs = new Dictionary<CellKey, long>();
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) break;
                    SheetGrid grid = ReadSheet(ws, needValue: true, needR1C1: false, needFmt: false);
                    if (grid == null || grid.Formula == null || grid.Value == null) continue;
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            string f = grid.Formula[r, c] as string;
                            if ((!string.IsNullOrEmpty(f) && f[0] == '=') || !(grid.Value[r, c] is double)) continue;
                            var key = new CellKey(ws.Name, grid.StartRow + r - 1, grid.StartCol + c - 1);
                            long n;
                            if (influence.TryGetValue(key, out n) && n > 0) inputs[key] = n;
                        }
                }

                // Scaled to the strongest input rather than a percentile: the few inputs at the top
                // are the ones to show apart.
                long cap = inputs.Count == 0 ? 1 : inputs.Values.Max();
                foreach (Excel.Worksheet ws in sheets)
                {
                    var byColor = new Dictionary<int, List<string>>();
                    foreach (var kv in inputs)
                        if (kv.Key.Sheet == ws.Name) AddAddr(byColor, ColorToOle(HeatBucket(kv.Value, cap)), A1(kv.Key.Row, kv.Key.Col));
                    ApplyToSheet(ws, byColor);
                }

                SetLegend("Key Inputs Driver",
                    (HeatColor(0.18), "Input drives few cells"), (HeatColor(0.55), "Input drives some cells"), (HeatColor(1.0), "Key input — drives the most"));
                SetStatus(string.Format("Key Inputs Driver: {0:N0} inputs shaded by the cells they drive.", inputs.Count) + note);
            }
            finally { EndFast(fast); }
        }

        /// <summary>
        /// Show how the selected formulas relate to each other, as understood by the eye:
        /// each formula cell gets a fill pattern by how its relative formula continues — a HORIZONTAL line
        /// means the same formula continues across the row, a VERTICAL line means it continues down the
        /// column, and a GRID means both; one-off (inconsistent) formulas turn solid red to stand out.
        /// </summary>
        public void ShowFormulaFlow(Excel.Range selection, IVizProgress progress = null)
        {
            if (selection == null) return;
            ClearVisualization();
            Excel.Worksheet ws = selection.Worksheet;
            Excel.Range analyzed;
            // A single-cell selection analyses the whole used range, since one cell has no
            // neighbours to compare.
            try { analyzed = selection.Cells.Count > 1 ? selection : (Excel.Range)ws.UsedRange; }
            catch { analyzed = selection; }
            if (analyzed == null) return;

            var fast = BeginFast();
            try
            {
                if (progress != null) progress.Report("Formula Flow on " + ws.Name, 0, 0);
                int startRow = analyzed.Row, startCol = analyzed.Column, rows = analyzed.Rows.Count, cols = analyzed.Columns.Count;
                // Same cell cap as ReadSheet, but here the user is told, because the selection was
                // explicit.
                if ((long)rows * cols > SheetCellCap)
                {
                    SetStatus("Formula Flow: selection too large.");
                    return;
                }

                bool single = (rows == 1 && cols == 1);
                object[,] r1c1 = null; string singleSig = null;
                string Sig(int r, int c)
                {
                    if (r < 1 || c < 1 || r > rows || c > cols) return null;
                    // With a single cell, FormulaR1C1 is a scalar, so only position (1,1) has a
                    // signature.
                    if (single) { return r == 1 && c == 1 ? singleSig : null; }
                    return r1c1 == null ? null : r1c1[r, c] as string;
                }
                try { if (single) singleSig = analyzed.FormulaR1C1 as string; else r1c1 = analyzed.FormulaR1C1 as object[,]; } catch { }

                var byPattern = new Dictionary<int, List<string>>();
                int formulaCells = 0, uniqueCount = 0;
                for (int r = 1; r <= rows; r++)
                    for (int c = 1; c <= cols; c++)
                    {
                        string sig = Sig(r, c);
                        if (string.IsNullOrEmpty(sig) || sig[0] != '=') continue;
                        formulaCells++;
                        // Comparing R1C1 text means copied formulas match even though their A1
                        // text differs. For example, =R[-1]C+1 down a column is identical in every
                        // cell.
                        bool sameRow = Sig(r, c - 1) == sig || Sig(r, c + 1) == sig;
                        bool sameCol = Sig(r - 1, c) == sig || Sig(r + 1, c) == sig;
                        Excel.XlPattern pattern = (sameRow && sameCol) ? Excel.XlPattern.xlPatternGrid
                                : sameRow ? Excel.XlPattern.xlPatternHorizontal     // continues across the row
                                : sameCol ? Excel.XlPattern.xlPatternVertical       // continues down the column
                                : Excel.XlPattern.xlPatternSolid;                   // stands alone
                        if (pattern == Excel.XlPattern.xlPatternSolid) uniqueCount++;
                        AddAddr(byPattern, (int)pattern, A1(startRow + r - 1, startCol + c - 1));
                    }

                ApplyFormulaFlow(ws, byPattern);
                SetLegend("Formula Flow",
                    (FlowLine, "Consistent formulas — line patterns show fill direction"),
                    (FlowBreak, "Unique / inconsistent formula"));
                SetStatus(string.Format("Formula Flow: {0:N0} formula cells; {1:N0} unique/inconsistent highlighted.", formulaCells, uniqueCount));
            }
            finally { EndFast(fast); }
        }

        /// <summary>Restore the worksheet fill to exactly what it was before any visualization.</summary>
        public void ClearVisualization()
        {
            if (_snapshots.Count == 0) return;
            var fast = BeginFast();
            try
            {
                foreach (SheetSnapshot snap in _snapshots.Values)
                {
                    Excel.Workbook wb = null;
                    if (!string.IsNullOrEmpty(snap.WorkbookName))
                    {
                        try { wb = _app.Workbooks[snap.WorkbookName]; } catch { wb = null; }
                        // A snapshot whose workbook is gone is skipped rather than applied to the
                        // active workbook. This also keeps undo from repainting an unrelated
                        // workbook.
                        if (wb == null) continue;        // workbook closed -> nothing to restore into
                    }
                    // Only snapshots without a workbook name fall back to the active workbook.
                    if (wb == null) wb = _app.ActiveWorkbook;
                    if (wb == null) continue;
                    Excel.Worksheet ws = null;
                    try { ws = wb.Worksheets[snap.SheetName] as Excel.Worksheet; } catch { }
                    if (ws == null) continue;
                    RestoreSheet(ws, snap);
                }
            }
            catch (Exception) { }
            finally
            {
                EndFast(fast);
                // Snapshots and the legend are dropped even when restoring failed or was skipped,
                // so HasActiveVisualization turns false after every clear.
                _snapshots.Clear();
                LegendTitle = null;
                Legend = null;
            }
        }

        /// <summary>True when a visualization snapshot belongs to the given workbook (guards ClearVisualization from
        /// hitting a just-opened workbook that the shared service still holds a snapshot for).</summary>
        public bool HasVisualizationOn(string workbookName)
        {
            if (string.IsNullOrEmpty(workbookName)) return false;
            foreach (SheetSnapshot snap in _snapshots.Values)
                if (string.Equals(snap.WorkbookName, workbookName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ================================================================
        //  Internals: scope
        // ================================================================

        private List<Excel.Worksheet> ScopeSheets()
        {
            var list = new List<Excel.Worksheet>();
            Excel.Workbook wb = _app.ActiveWorkbook;
            if (wb == null) return list;

            if (WholeWorkbook)
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    // Hidden and very hidden sheets are skipped. A sheet whose visibility cannot
                    // be read is included.
                    try { if (ws.Visible == Excel.XlSheetVisibility.xlSheetVisible) list.Add(ws); }
                    catch { list.Add(ws); }
                }
            }
            else
            {
                // ActiveSheet can be a chart sheet, which is not a Worksheet and gives an empty
                // scope.
                Excel.Worksheet ws = _app.ActiveSheet as Excel.Worksheet;
                if (ws != null) list.Add(ws);
            }
            return list;
        }

        /// <summary>Bulk-read a sheet's UsedRange into 2-D arrays in one COM call per array (the performance core).</summary>
        private SheetGrid ReadSheet(Excel.Worksheet ws, bool needValue, bool needR1C1, bool needFmt)
        {
            try
            {
                Excel.Range ur = ws.UsedRange;
                if (ur == null) return null;
                int rows = ur.Rows.Count, cols = ur.Columns.Count;
                // A sheet over SheetCellCap gives null, so every analysis silently skips it rather
                // than reading a huge array.
                if ((long)rows * cols > SheetCellCap) return null;       // guard huge sheets

                // Range.{Formula,get_Value,FormulaR1C1,NumberFormat} return a 2-D array for multi-cell
                // ranges but a scalar for a single cell, so the single-cell case is normalized.
                bool single = (rows == 1 && cols == 1);
                var grid = new SheetGrid
                {
                    Ws = ws,
                    Name = ws.Name,
                    StartRow = ur.Row,
                    StartCol = ur.Column,
                    Rows = rows,
                    Cols = cols,
                    Formula = ReadArray(() => ur.Formula, single),
                };
                if (needValue) grid.Value = ReadArray(() => ur.get_Value(Type.Missing), single);
                if (needR1C1) grid.R1C1 = ReadArray(() => ur.FormulaR1C1, single);
                if (needFmt) grid.Fmt = ReadArray(() => ur.NumberFormat, single);
                return grid;
            }
            catch (Exception) { return null; }
        }

        private static object[,] ReadArray(Func<object> read, bool single)
        {
            object raw;
            try { raw = read(); } catch { return null; }
            if (single)
            {
                // Normalize a single scalar into a 1x1 array read as [1,1].
                var arr = new object[2, 2];     // 1-based access uses [1..rows]; allocate a bit generous
                arr[1, 1] = raw;
                return arr;
            }
            // Returns null when the read did not give a 2-D array. Callers check for null and skip
            // the sheet.
            return raw as object[,];
        }

        // ================================================================
        //  Internals: analysis
        // ================================================================

        /// <summary>
        /// Count, for each referenced cell, how many formula cells reference it directly. Also returns the set of formula cells.
        /// Ranges larger than RangeExpandCap are skipped, and the work is bounded by a global budget — past the budget,
        /// attribution stops and the map still renders, just with lower-confidence counts.
        /// </summary>
        private Dictionary<CellKey, int> ComputeDirectCounts(List<Excel.Worksheet> sheets, IVizProgress progress, out HashSet<CellKey> formulaCells)
        {
            var direct = new Dictionary<CellKey, int>();
            formulaCells = new HashSet<CellKey>();
            var sheetNames = new HashSet<string>(sheets.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
            long work = 0;
            int done = 0;
            foreach (Excel.Worksheet ws in sheets)
            {
                if (Cancelled(progress)) break;
                if (progress != null) progress.Report(string.Format("Scanning {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count);

                SheetGrid grid = ReadSheet(ws, needValue: false, needR1C1: false, needFmt: false);
                if (grid == null || grid.Formula == null) continue;

                for (int r = 1; r <= grid.Rows; r++)
                    for (int c = 1; c <= grid.Cols; c++)
                    {
                        string f = grid.Formula[r, c] as string;
                        if (string.IsNullOrEmpty(f) || f[0] != '=') continue;
                        int row = grid.StartRow + r - 1, col = grid.StartCol + c - 1;
                        formulaCells.Add(new CellKey(ws.Name, row, col));

                        // Cells are still added to formulaCells once the budget is spent, so the
                        // reach graph and the formula set stay complete; only the counts stop
                        // growing.
                        if (work >= AttributionBudget) continue;
                        foreach (FormulaAuditService.FormulaReference rf in FormulaAuditService.ParseFormulaReferences(f, false))
                        {
                            if (rf.IsExternal) continue;
                            string refSheet = rf.SheetName ?? ws.Name;
                            if (!sheetNames.Contains(refSheet)) continue;
                            foreach (var cell in ExpandRef(rf.Address))
                            {
                                var key = new CellKey(refSheet, cell.Item1, cell.Item2);
                                int prev;
                                direct.TryGetValue(key, out prev);
                                direct[key] = prev + 1;
                                // The budget counts individual cell increments, not formulas, so
                                // one large range can spend most of it. The break only leaves the
                                // current reference; the check above stops later formulas.
                                if (++work >= AttributionBudget) break;
                            }
                        }
                    }
            }
            return direct;
        }

        /// <summary>
        /// Total-reach (or reach-to-outputs) per formula cell: how many cells it can influence transitively,
        /// computed in reverse topological order over an inverted dependency graph. Returns null when the
        /// workbook is too large / has cycles, so the caller can fall back to direct counts.
        /// </summary>
        private Dictionary<CellKey, long> TryComputeReach(List<Excel.Worksheet> sheets, HashSet<CellKey> formulaCells, IVizProgress progress, out string note)
        {
            note = null;
            try
            {
                var sheetNames = new HashSet<string>(sheets.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
                var id = new Dictionary<CellKey, int>();
                var nodes = new List<CellKey>();
                var fwd = new List<List<int>>(); // fwd[u] = cells that depend on u

                int GetId(CellKey k)
                {
                    int v;
                    if (!id.TryGetValue(k, out v)) { v = nodes.Count; id[k] = v; nodes.Add(k); }
                    return v;
                }
                void EnsureLists(int upTo) { while (fwd.Count <= upTo) fwd.Add(new List<int>()); }

                int done = 0;
                foreach (Excel.Worksheet ws in sheets)
                {
                    if (Cancelled(progress)) return null;
                    if (progress != null) progress.Report(string.Format("Building graph: {0} ({1}/{2})", ws.Name, ++done, sheets.Count), done, sheets.Count);
                    SheetGrid grid = ReadSheet(ws, needValue: false, needR1C1: false, needFmt: false);
                    if (grid == null || grid.Formula == null) continue;
                    for (int r = 1; r <= grid.Rows; r++)
                        for (int c = 1; c <= grid.Cols; c++)
                        {
                            string f = grid.Formula[r, c] as string;
                            if (string.IsNullOrEmpty(f) || f[0] != '=') continue;
                            int v = GetId(new CellKey(ws.Name, grid.StartRow + r - 1, grid.StartCol + c - 1));
                            EnsureLists(v);
                            foreach (FormulaAuditService.FormulaReference rf in FormulaAuditService.ParseFormulaReferences(f, false))
                            {
                                if (rf.IsExternal) continue;
                                string refSheet = rf.SheetName ?? ws.Name;
                                if (!sheetNames.Contains(refSheet)) continue;
                                foreach (var cell in ExpandRef(rf.Address))
                                {
                                    int u = GetId(new CellKey(refSheet, cell.Item1, cell.Item2));
                                    // Referenced cells get ids on first sight, possibly above v.
                                    // The list must therefore grow to cover both ends before
                                    // fwd[u] is indexed.
                                    EnsureLists(Math.Max(u, v));
                                    fwd[u].Add(v);
                                }
                            }
                            // This is checked after each formula cell's references are added, so
                            // the graph can go past ReachNodeCap by one formula's references
                            // before the bail-out.
                            if (nodes.Count > ReachNodeCap) { note = "  (model too large for reach metric — showing direct counts)"; return null; }
                        }
                }

                int n = nodes.Count;
                // Makes sure fwd has a list for every node, even when the last id belongs to a
                // referenced cell that never got its own list.
                EnsureLists(n - 1);
                int[] indeg = new int[n];
                for (int u = 0; u < n; u++) foreach (int v in fwd[u]) indeg[v]++;
                var queue = new Queue<int>();
                for (int i = 0; i < n; i++) if (indeg[i] == 0) queue.Enqueue(i);
                var order = new List<int>(n);
                while (queue.Count > 0)
                {
                    int u = queue.Dequeue(); order.Add(u);
                    foreach (int v in fwd[u]) if (--indeg[v] == 0) queue.Enqueue(v);
                }
                // Kahn's algorithm leaves any node on a cycle with a nonzero in-degree, so fewer
                // ordered nodes than total nodes means at least one cycle. Reach is undefined
                // there, so the caller falls back to direct counts.
                if (order.Count < n) { note = "  (circular references detected — showing direct counts)"; return null; }

                bool reachToOutputs = (Metric == DependencyMetric.ReachToOutputs);
                var isOutput = new bool[n];
                if (reachToOutputs)
                    for (int i = 0; i < n; i++) isOutput[i] = (fwd[i].Count == 0 && formulaCells.Contains(nodes[i]));

                var reach = new HashSet<int>[n];
                // Walks the topological order backwards, so every dependent v already has its
                // reach set before u unions it in. Reversing this loop would union null sets and
                // undercount.
                for (int k = order.Count - 1; k >= 0; k--)
                {
                    int u = order[k];
                    var set = new HashSet<int>();
                    foreach (int v in fwd[u])
                    {                                   // u's dependents
                        if (reachToOutputs) { if (isOutput[v]) set.Add(v); }
                        else set.Add(v);
                        if (reach[v] != null) set.UnionWith(reach[v]);
                    }
                    // Counting the output itself gives a final formula a reach of 1, not 0. It
                    // therefore stays shaded, because the shading loop skips values of 0 or less.
                    if (reachToOutputs && isOutput[u]) set.Add(u);   // an output is its own (trivial) reach-to-output
                    reach[u] = set;
                }

                var result = new Dictionary<CellKey, long>();
                // Each count is the size of a set, so a cell reached along several paths is
                // counted once. Direct counts instead count every reference.
                for (int i = 0; i < n; i++) result[nodes[i]] = reach[i].Count;
                return result;
            }
            catch (Exception) { note = "  (reach metric unavailable — showing direct counts)"; return null; }
        }

        private SheetSnapshot SnapshotAddrs(Excel.Worksheet ws, List<string> all)
        {
            var snap = new SheetSnapshot { SheetName = ws.Name, Colored = all };
            try { snap.WorkbookName = (ws.Parent as Excel.Workbook)?.Name; } catch { }

            // If the whole scope had no fill before (the common clean-model case), a one-range read is enough to
            // detect it and ClearVisualization will blanket-clear back to "no fill" — no per-cell reads needed.
            try
            {
                // Interior.ColorIndex over a multi-cell range comes back as a single int only when
                // every cell agrees. Mixed fills yield a non-int, so ScopeWasEmpty stays false and
                // the per-cell snapshot runs.
                object whole = ws.UsedRange.Interior.ColorIndex;
                snap.ScopeWasEmpty = whole is int && (int)whole == XlNone;
            }
            catch { snap.ScopeWasEmpty = false; }

            if (!snap.ScopeWasEmpty)
            {
                snap.OldColor = new Dictionary<string, int>();
                snap.OldNone = new HashSet<string>();
                foreach (string addr in all)
                {
                    try
                    {
                        Excel.Range r = ws.Range[addr, Type.Missing];
                        object idx = r.Interior.ColorIndex;
                        // Cells with no fill are recorded separately, because restoring them needs
                        // Pattern and ColorIndex reset rather than a colour written back.
                        if (idx is int && (int)idx == XlNone) snap.OldNone.Add(addr);
                        else snap.OldColor[addr] = Convert.ToInt32(r.Interior.Color);
                    }
                    catch { snap.OldNone.Add(addr); }
                }
            }
            return snap;
        }

        /// <summary>Apply one solid fill color to many addresses, grouped into comma-separated Range.Address chunks (one COM call per chunk). Also snapshots prior colors for undo.</summary>
        private void ApplyToSheet(Excel.Worksheet ws, Dictionary<int, List<string>> byColor)
        {
            if (byColor.Count == 0) return;
            var all = byColor.Values.SelectMany(x => x).ToList();
            // The snapshot must be taken before any colour is written, or it would capture the new
            // colours.
            SheetSnapshot snap = SnapshotAddrs(ws, all);

            foreach (var kv in byColor)
                SetColorChunks(ws, kv.Value, kv.Key);

            // Keyed by workbook and sheet. Painting the same sheet again replaces its snapshot,
            // which is why every Show method clears before painting.
            _snapshots[SnapshotKey(snap)] = snap;
        }

        /// <summary>Key identifying a sheet's snapshot (workbook + sheet).</summary>
        private static string SnapshotKey(SheetSnapshot snap) { return snap.WorkbookName + "::" + snap.SheetName; }

        /// <summary>
        /// Apply a fill pattern to formula cells, grouped by how each cell's R1C1 formula relates
        /// to its neighbours. Key is an XlPattern enum value.
        /// </summary>
        private void ApplyFormulaFlow(Excel.Worksheet ws, Dictionary<int, List<string>> byPattern)
        {
            if (byPattern.Count == 0) return;
            var all = byPattern.Values.SelectMany(x => x).ToList();
            // The snapshot comes before any pattern is applied, for the same reason as in
            // ApplyToSheet.
            SheetSnapshot snap = SnapshotAddrs(ws, all);

            int line = ColorToOle(FlowLine), bg = ColorToOle(FlowBg), breakC = ColorToOle(FlowBreak);
            foreach (var kv in byPattern)
            {
                var pattern = (Excel.XlPattern)kv.Key;
                foreach (string chunk in Chunk(kv.Value))
                {
                    try
                    {
                        Excel.Interior interior = ((Excel._Worksheet)ws).Range[chunk, Type.Missing].Interior;
                        if (pattern == Excel.XlPattern.xlPatternSolid)
                            interior.Color = breakC;          // unique / one-off -> bold red block
                        else
                        {
                            interior.Color = bg;              // base sheet color under the pattern
                            interior.Pattern = pattern;       // the direction the same relative formula continues
                            interior.PatternColor = line;     // draw thin blue lines where it sits
                        }
                    }
                    catch (Exception) { }    // fill restored on undo regardless
                }
            }
            _snapshots[SnapshotKey(snap)] = snap;
        }

        private void RestoreSheet(Excel.Worksheet ws, SheetSnapshot snap)
        {
            // When the whole used range had no fill, only the changed addresses are reset. No
            // per-cell prior state was stored.
            if (snap.ScopeWasEmpty)
            {
                SetNoneChunks(ws, snap.Colored);
                return;
            }
            if (snap.OldNone != null) SetNoneChunks(ws, snap.OldNone.ToList());
            if (snap.OldColor != null)
            {
                foreach (var grp in snap.OldColor.GroupBy(kv => kv.Value))
                    SetColorChunks(ws, grp.Select(kv => kv.Key).ToList(), grp.Key);
            }
        }

        private void SetColorChunks(Excel.Worksheet ws, List<string> addrs, int ole)
        {
            foreach (string chunk in Chunk(addrs))
            {
                try
                {
                    Excel.Interior interior = ((Excel._Worksheet)ws).Range[chunk, Type.Missing].Interior;
                    // Pattern is set to solid first so the colour shows even where a patterned
                    // fill was there before.
                    interior.Pattern = Excel.XlPattern.xlPatternSolid;
                    interior.Color = ole;
                }
                catch (Exception) { }    // one dead chunk (e.g., protected sheet) shouldn't abort the rest
            }
        }

        private void SetNoneChunks(Excel.Worksheet ws, List<string> addrs)
        {
            foreach (string chunk in Chunk(addrs))
            {
                try
                {
                    Excel.Interior interior = ((Excel._Worksheet)ws).Range[chunk, Type.Missing].Interior;
                    // Pattern and colour index are both reset so neither a flow pattern nor a
                    // solid fill survives.
                    interior.Pattern = Excel.XlPattern.xlPatternNone;
                    interior.ColorIndex = XlNone;
                }
                catch (Exception) { }
            }
        }

        /// <summary>Group addresses into chunks keeping each Range argument comfortably under Excel's 255-character cap.</summary>
        private static IEnumerable<string> Chunk(List<string> addrs)
        {
            var sb = new StringBuilder();
            foreach (string a in addrs)
            {
                // Chunks stop at 240 characters so each Range argument stays below the
                // 255-character limit. One address is never split, so a lone address longer than
                // 240 still goes out as its own chunk.
                if (sb.Length > 0 && (sb.Length + a.Length + 1) > 240)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
                // Comma-separated addresses form a multi-area range, so a single COM call paints
                // every cell in the chunk.
                if (sb.Length > 0) sb.Append(',');
                sb.Append(a);
            }
            if (sb.Length > 0) yield return sb.ToString();
        }

        // ================================================================
        //  Internals: colors, refs, stats
        // ================================================================

        private Color ClassifyFormula(string f, string sheetName)
        {
            bool hasExternal = false, hasOtherSheet = false;
            foreach (FormulaAuditService.FormulaReference r in FormulaAuditService.ParseFormulaReferences(f, false))
            {
                // Stops at the first external reference, because it decides the category outright.
                if (r.IsExternal) { hasExternal = true; break; }
                if (r.SheetName != null && !r.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) hasOtherSheet = true;
            }
            if (hasExternal) return CatExternal;
            if (hasOtherSheet) return CatLink;
            return CatFormula;
        }

        private static bool IsDateFormatAt(SheetGrid grid, int r, int c)
        {
            return grid.Fmt != null && IsDateFormat(grid.Fmt[r, c] as string);
        }

        /// <summary>Heuristic: does this Excel number-format code look like a date/time format (so the cell shows as a date, not a plain number)?</summary>
        private static bool IsDateFormat(string fmt)
        {
            // "General" and empty formats are treated as plain numbers.
            if (string.IsNullOrEmpty(fmt) || fmt == "General") return false;
            string f = fmt;
            for (int i = 0; i < f.Length; i++)
            {
                char ch = char.ToLowerInvariant(f[i]);
                if (ch == 'y' || ch == 'd' || ch == 'h' || ch == 's') return true;   // common date/time letters
                // Any 'm' counts as date-like, whether it means minute or month. Formats
                // containing d, h, s, y or m in literal text also count as dates.
                if (ch == 'm') return true;   // "m" = minute or month in Excel formats; either is date-ish context
            }
            return false;
        }

        private static Color HeatColor(double t)
        {
            t = Clamp01(t);
            // Linear blend per channel between HeatLo (t = 0) and HeatHi (t = 1).
            Func<int, int, int> L = (a, b) => (int)Math.Round(a + (b - a) * t);
            return Color.FromArgb(L(HeatLo.R, HeatHi.R), L(HeatLo.G, HeatHi.G), L(HeatLo.B, HeatHi.B));
        }

        /// <summary>Bucket a dependent-count on a log scale so 1,000 and 100,000 read distinctly, with values above the cap (e.g., the 95th percentile) plateauing at max colour-saturation.</summary>
        private static Color HeatBucket(long value, long cap)
        {
            long levels = 6;
            // Maps the count onto buckets 1..6 on a log scale against the cap, then to t =
            // bucket/6, so even the faintest shaded cell gets t ≈ 0.17 rather than white. Example:
            // cap 100, value 10 gives log(11)/log(101) ≈ 0.52, times 5 rounds to 3, plus 1 is
            // bucket 4, so t ≈ 0.67. Values at or above the cap clamp to bucket 6. A cap of 1 or
            // less puts every cell in the top bucket.
            int bucket = (int)Math.Round(Clamp01(cap <= 1 ? 1 : Math.Log(1 + value) / Math.Log(1 + cap)) * (levels - 1)) + 1; // 1..levels
            return HeatColor(bucket / (double)levels);
        }

        private static int ColorToOle(Color c)
        {
            // The OLE value is B<<16 | G<<8 | R. For example, HeatHi (237,154,58) becomes 58*65536
            // + 154*256 + 237.
            return ColorTranslator.ToOle(c);     // returns the RGB(r,g,b) long Excel/COM expects (B<<16 | G<<8 | R)
        }

        private string MetricLabel()
        {
            switch (Metric)
            {
                case DependencyMetric.TotalReach: return "total reach";
                case DependencyMetric.ReachToOutputs: return "reach to outputs";
                default: return "direct dependents";
            }
        }

        private static void AddAddr(Dictionary<int, List<string>> byColor, int ole, string addr)
        {
            List<string> list;
            if (!byColor.TryGetValue(ole, out list)) { list = new List<string>(); byColor[ole] = list; }
            list.Add(addr);
        }

        /// <summary>Expand an A1-style reference (single cell or "A1:C5") into the (row,col) cells it covers, with the bounds validated.</summary>
        private static IEnumerable<(int, int)> ExpandRef(string address)
        {
            // Absolute markers are stripped, so $A$1 and A1 expand to the same cell.
            address = address.Replace("$", "");
            int colon = address.IndexOf(':');
            if (colon < 0)
            {
                int r, c;
                if (TryParseA1(address, out r, out c)) yield return (r, c);
                yield break;
            }
            string a = address.Substring(0, colon), b = address.Substring(colon + 1);
            bool aLetter = a.All(char.IsLetter), bLetter = b.All(char.IsLetter);
            bool aDigit = a.All(char.IsDigit), bDigit = b.All(char.IsDigit);
            // Whole-column (A:C) and whole-row (1:5) references are not expanded, so they add no
            // counts.
            if ((aLetter && bLetter) || (aDigit && bDigit)) yield break;   // whole row/column reference — skip

            int r1, c1, r2, c2;
            if (!TryParseA1(a, out r1, out c1) || !TryParseA1(b, out r2, out c2)) yield break;

            // The corners are normalised, so C5:A1 expands the same as A1:C5.
            if (r2 < r1) { int t = r1; r1 = r2; r2 = t; }
            if (c2 < c1) { int t = c1; c1 = c2; c2 = t; }
            long count = (long)(r2 - r1 + 1) * (c2 - c1 + 1);
            // A range over RangeExpandCap cells (for example A1:A5000) contributes nothing at all,
            // not a partial count.
            if (count > RangeExpandCap) yield break;                      // too big: skipped

            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++) yield return (r, c);
        }

        private static bool TryParseA1(string a1, out int row, out int col)
        {
            row = 0; col = 0;
            int i = 0;
            while (i < a1.Length && char.IsLetter(a1[i]))
            {
                col = col * 26 + (char.ToUpperInvariant(a1[i]) - 'A' + 1);
                i++;
            }
            // The address needs at least one letter followed by digits. For example, "AB12" gives
            // column 28, row 12.
            if (i == 0 || i >= a1.Length) return false;
            if (!int.TryParse(a1.Substring(i), out row)) return false;
            return col > 0 && row > 0;
        }

        private static string A1(int row, int col)
        {
            return ColLetter(col) + row.ToString();
        }

        private static string ColLetter(int col)
        {
            var sb = new StringBuilder();
            int n = col;
            while (n > 0)
            {
                // Bijective base 26 with no zero digit. For example, 28 gives "AB", because
                // (28-1)%26 = 1 is 'B', and then n = 1 gives 'A'.
                int rem = (n - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                n = (n - 1) / 26;
            }
            return sb.ToString();
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        private static long Percentile(IEnumerable<long> values, double p)
        {
            var v = values.Where(x => x > 0).OrderBy(x => x).ToList();
            // An empty or all-zero input gives 1, not 0, so the caller's cap stays positive.
            if (v.Count == 0) return 1;
            // Nearest-rank percentile with no interpolation over positive values only. For
            // example, 20 values at p = 0.95 gives index floor(18.05) = 18.
            int idx = (int)Math.Floor(p * (v.Count - 1));
            return v[Math.Min(idx, v.Count - 1)];
        }

        private static double PercentileD(List<double> values, double p)
        {
            // Returns 0 for no values, and the caller then uses 1. This sorts the caller's list in
            // place.
            if (values.Count == 0) return 0;
            values.Sort();
            int idx = (int)Math.Floor(p * (values.Count - 1));
            return values[Math.Min(idx, values.Count - 1)];
        }

        private bool Cancelled(IVizProgress p) { return p != null && p.IsCancelled; }

        private void SetStatus(string msg)
        {
            try { _app.StatusBar = "Velrinex — " + msg; } catch { }
        }

        // -- performance switches (best-effort; always restored) ------------
        private (bool screen, Excel.XlCalculation calc, bool events) BeginFast()
        {
            // Defaults are used if reading a setting fails, so EndFast still restores a sensible
            // state.
            var s = (screen: true, calc: Excel.XlCalculation.xlCalculationAutomatic, events: true);
            try { s.screen = _app.ScreenUpdating; _app.ScreenUpdating = false; } catch { }
            try { s.calc = _app.Calculation; _app.Calculation = Excel.XlCalculation.xlCalculationManual; } catch { }
            try { s.events = _app.EnableEvents; _app.EnableEvents = false; } catch { }
            return s;
        }

        private void EndFast((bool screen, Excel.XlCalculation calc, bool events) s)
        {
            // Settings are restored in reverse order, each independently, so one failure does not
            // block the others.
            try { _app.EnableEvents = s.events; } catch { }
            try { _app.Calculation = s.calc; } catch { }
            try { _app.ScreenUpdating = s.screen; } catch { }
        }
    }
}
