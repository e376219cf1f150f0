/*
 * Holds search match records and two yes/no tests on a single Excel cell, both done through
 * interop calls. One test gathers the cells a formula depends on and counts how many are empty.
 * The other checks for a visible border line on one chosen edge or on any outer edge. Both return
 * false rather than throw when Excel calls fail.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        public class FindResult
        {
            public string SheetName { get; set; }
            public string CellAddress { get; set; }
            public string CellValue { get; set; }
            public string CellFormula { get; set; }
            public string MatchType { get; set; }
            public string Context { get; set; }
        }

        private bool FormulaReferencesEmptyCells(Range cell, Worksheet ws, string formula, bool partialOnly)
        {
            try
            {
                // Use Range.Precedents to get cells this formula depends on
                Range precedents = null;
                // A failed Precedents call counts as no reference to empty cells.
                try { precedents = cell.Precedents; } catch { return false; }
                if (precedents == null) return false;

                int totalPrecedents = 0;
                int emptyPrecedents = 0;

                foreach (Range area in precedents.Areas)
                {
                    foreach (Range pc in area.Cells)
                    {
                        try
                        {
                            // The count goes up before the value is read, so a cell whose read
                            // throws adds to the total but never to the empty count.
                            totalPrecedents++;
                            object val = pc.Value;
                            // Both null and a value whose text is empty count as empty.
                            if (val == null || string.IsNullOrEmpty(val.ToString()))
                                emptyPrecedents++;
                        }
                        catch { }
                    }
                }

                if (totalPrecedents == 0) return false;

                if (partialOnly)
                {
                    // Example: with 3 precedents, 1 of them empty, this returns true; with all 3
                    // empty it returns false, while the other mode returns true in both cases.
                    return emptyPrecedents > 0 && emptyPrecedents < totalPrecedents;
                }
                else
                {
                    return emptyPrecedents > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool HasBorderEdge(Range cell, XlBordersIndex? edge)
        {
            try
            {
                var borders = cell.Borders;
                if (edge.HasValue)
                {
                    var border = borders[edge.Value];
                    // A null line style, or xlLineStyleNone, means no visible line on that edge.
                    return border.LineStyle != null && (XlLineStyle)border.LineStyle != XlLineStyle.xlLineStyleNone;
                }
                else
                {
                    // Only the four outer edges are tried, so inside and diagonal lines never
                    // count.
                    var edges = new[] { XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeRight };
                    foreach (var e in edges)
                    {
                        // An edge that throws is skipped, and the remaining edges are still tried.
                        try
                        {
                            var border = borders[e];
                            if (border.LineStyle != null && (XlLineStyle)border.LineStyle != XlLineStyle.xlLineStyleNone)
                                return true;
                        }
                        catch { }
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
