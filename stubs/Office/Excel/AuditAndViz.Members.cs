// Stand-in for the Office object model (host code, not project code): tracer arrows (ShowPrecedents,
// ShowDependents, ClearArrows) kept as recorded state, and Worksheet.Evaluate for references and
// the plain aggregate functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Worksheet
    {
        void Activate();
    }

    public partial class Worksheet
    {
        private static readonly Regex RefRx = new Regex(
            @"(?<![A-Za-z0-9_.'\]!$])(?:('(?:[^']|'')+'|[A-Za-z_][A-Za-z0-9_.]*)!)?(\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?)(?![A-Za-z0-9_(!])");

        /// <summary>
        /// The tracer arrows drawn on the sheet, each "from->to" (an arrow runs from a precedent to
        /// the formula that uses it; another sheet's end is written "Sheet!A1").
        /// </summary>
        public List<string> TraceArrows { get; } = new List<string>();

        /// <summary>Removes every tracer arrow from the sheet.</summary>
        public void ClearArrows() => TraceArrows.Clear();

        /// <summary>
        /// Evaluates a number, a reference or SUM/MIN/MAX/AVERAGE/COUNT of numbers and references in
        /// this sheet's context; anything else gives #NAME? (no calculation engine here).
        /// </summary>
        public object Evaluate(object Name)
        {
            string text = Convert.ToString(Name, CultureInfo.InvariantCulture).Trim().TrimStart('=');
            var call = Regex.Match(text, @"^([A-Za-z]+)\((.*)\)$");
            if (!call.Success)
            {
                var values = Numbers(text, out bool isNumber).ToList();
                if (isNumber) return values[0];
                Range single = RefRange(text);
                return single == null ? ErrorValues.Name : (object)single.Value2;
            }
            var nums = new List<double>();
            foreach (string arg in call.Groups[2].Value.Split(','))
            {
                if (arg.Trim().Length == 0) continue;
                var part = Numbers(arg, out bool ok);
                if (!ok && RefRange(arg) == null) return ErrorValues.Value;
                nums.AddRange(part);
            }
            switch (call.Groups[1].Value.ToUpperInvariant())
            {
                case "SUM": return nums.Sum();
                case "MIN": return nums.Count == 0 ? 0.0 : nums.Min();
                case "MAX": return nums.Count == 0 ? 0.0 : nums.Max();
                case "COUNT": return (double)nums.Count;
                case "AVERAGE": return nums.Count == 0 ? (object)ErrorValues.Div0 : nums.Average();
                default: return ErrorValues.Name;
            }
        }

        /// <summary>The numbers of a literal (isNumber true) or of the cells a reference covers.</summary>
        private IEnumerable<double> Numbers(string text, out bool isNumber)
        {
            isNumber = double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
            if (isNumber) return new[] { d };
            Range r = RefRange(text);
            if (r == null) return new double[0];
            return r.Positions().Select(p => r.Sheet.GetCell(p.r, p.c, false)?.Value).OfType<double>().ToList();
        }

        private Range RefRange(string text)
        {
            string address = A1.SplitSheet(text, out string sheet);
            Worksheet ws = sheet == null ? this : Workbook?.SheetList.FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase));
            return ws != null && A1.TryParseArea(address, out Rect rect) ? new Range(ws, rect) : null;
        }

        /// <summary>The (sheet, area) references of a formula; sheet is null for this sheet.</summary>
        internal static IEnumerable<(string sheet, Rect area)> FormulaRefs(string formula)
        {
            var parts = (formula ?? "").Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                foreach (Match m in RefRx.Matches(parts[i]))
                {
                    string sheet = m.Groups[1].Success ? m.Groups[1].Value.Trim('\'').Replace("''", "'") : null;
                    if (A1.TryParseArea(m.Groups[2].Value, out Rect rect)) yield return (sheet, rect);
                }
        }
    }

    public partial class Range
    {
        /// <summary>Draws (or with Remove true removes) arrows from the first cell's direct precedents to it.</summary>
        public dynamic ShowPrecedents(object Remove = null)
        {
            string to = A1.Cell(First.R1, First.C1, false, false);
            var arrows = Worksheet.FormulaRefs(Sheet.GetCell(First.R1, First.C1, false)?.Formula)
                .Select(x => (x.sheet == null || string.Equals(x.sheet, Sheet.Name, StringComparison.OrdinalIgnoreCase) ? "" : x.sheet + "!")
                    + A1.Area(x.area, false, false) + "->" + to);
            return Draw(arrows, A1.Flag(Remove, false));
        }

        /// <summary>Draws (or with Remove true removes) arrows from the first cell to the formulas that use it.</summary>
        public dynamic ShowDependents(object Remove = null)
        {
            string from = A1.Cell(First.R1, First.C1, false, false);
            var arrows = new List<string>();
            foreach (Worksheet ws in Sheet.Workbook?.SheetList ?? new List<Worksheet> { Sheet })
                foreach (var p in ws.StoredPositions())
                {
                    bool hits = Worksheet.FormulaRefs(ws.GetCell(p.r, p.c, false)?.Formula).Any(x =>
                        (x.sheet == null ? ws == Sheet : string.Equals(x.sheet, Sheet.Name, StringComparison.OrdinalIgnoreCase))
                        && x.area.Contains(First.R1, First.C1));
                    if (hits) arrows.Add(from + "->" + (ws == Sheet ? "" : ws.Name + "!") + A1.Cell(p.r, p.c, false, false));
                }
            return Draw(arrows, A1.Flag(Remove, false));
        }

        private bool Draw(IEnumerable<string> arrows, bool remove)
        {
            foreach (string a in arrows.ToList())
            {
                if (remove) Sheet.TraceArrows.Remove(a);
                else if (!Sheet.TraceArrows.Contains(a)) Sheet.TraceArrows.Add(a);
            }
            return true;
        }
    }
}
