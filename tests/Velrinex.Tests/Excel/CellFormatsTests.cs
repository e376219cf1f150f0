/*
 * Drives the add-in's cell-format ribbon handlers through ExcelAddInHost and reads back the
 * borders, alignment, wrap, superscript, number formats and fills they set. Each test builds its
 * own host in a using block, so the add-in starts on a new workbook with fresh settings and is
 * unloaded afterwards. The handlers act on the current selection, so every test selects cells
 * before it clicks. Many handlers are cycles that step through states on repeated clicks, and the
 * tests count clicks to land on a known state.
 */
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class CellFormatsTests
    {
        /// <summary>
        /// Returns the top edge's line style as object because the interop property is untyped;
        /// callers compare it with an XlLineStyle value cast to int.
        /// </summary>
        private static object Top(Excel.Range r) => r.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle;

        [Fact]
        public void J5_BordersAlignmentAndWrap_FormatTheSelection()
        {
            using (var host = new ExcelAddInHost())
            {
                var range = host.Select("A1:B2");
                // One click on the top-border cycle is expected to give a thin continuous top
                // edge.
                host.AddIn.TopBorder_Click(null);
                host.AddIn.RightIndentCycle_Click(null);
                // After two clicks on the right-indent cycle, the asserts below expect right
                // alignment at indent level 1.
                host.AddIn.RightIndentCycle_Click(null);
                host.AddIn.WrapText_Click(null);

                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, Top(range));
                Assert.Equal((int)Excel.XlBorderWeight.xlThin, range.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight);
                Assert.Equal((int)Excel.XlHAlign.xlHAlignRight, range.HorizontalAlignment);
                Assert.Equal(1, range.IndentLevel);
                // WrapText comes back as object, so the boxed bool is compared with true.
                Assert.Equal(true, range.WrapText);
            }
        }

        [Fact]
        public void J6_FootnoteCycle_SuperscriptsAndStepsTheNumberFormat()
        {
            using (var host = new ExcelAddInHost())
            {
                var cell = host.Select("C5");
                cell.Value = 1.0;
                host.AddIn.FootnoteCycle_Click(null);
                // After two clicks, the format shows the number followed by a literal closing
                // parenthesis, and the cell is superscript.
                host.AddIn.FootnoteCycle_Click(null);

                Assert.Equal("0\")\"", cell.NumberFormat);
                Assert.Equal(true, cell.Font.Superscript);
            }
        }

        [Fact]
        public void EdgeCycles_WrapAroundAndKeepOnePositionPerEdge()
        {
            using (var host = new ExcelAddInHost())
            {
                var range = host.Select("A1:B3");
                host.AddIn.TopBorder_Click(null);
                // The first click gives a thin top edge and the second a thick one.
                host.AddIn.TopBorder_Click(null);
                Assert.Equal((int)Excel.XlBorderWeight.xlThick, range.Borders[Excel.XlBordersIndex.xlEdgeTop].Weight);
                host.AddIn.BottomBorder_Click(null); // its own position: starts at thin
                Assert.Equal((int)Excel.XlBorderWeight.xlThin, range.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight);
                // A third top click wraps to no border and a fourth gives a continuous line again,
                // so the top edge cycles through three positions. The bottom click in between did
                // not move it on.
                host.AddIn.TopBorder_Click(null);
                Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, Top(range));
                host.AddIn.TopBorder_Click(null);
                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, Top(range));

                host.AddIn.InsideBorders_Click(null);
                // A1:B3 has both inside horizontal and inside vertical edges, so this selection
                // can show that only the horizontal lines remain.
                host.AddIn.InsideBorders_Click(null); // horizontal only
                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, range.Borders[Excel.XlBordersIndex.xlInsideHorizontal].LineStyle);
                Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, range.Borders[Excel.XlBordersIndex.xlInsideVertical].LineStyle);
            }
        }

        [Fact]
        public void Paintbrush_CyclesDistinctCapturedFormats_AndRecaptureRestarts()
        {
            using (var host = new ExcelAddInHost())
            {
                var target = host.Sheet.Range["D1"];
                host.Select("D1");
                host.AddIn.PaintbrushCycle_Click(null); // nothing captured: nothing changes
                Assert.Equal("General", target.NumberFormat);

                // Three source cells hold two distinct formats: bold in A1 and A3, and a percent
                // format with a red fill in A2.
                host.Sheet.Range["A1"].Font.Bold = true;
                host.Sheet.Range["A2"].NumberFormat = "0.0%";
                host.Sheet.Range["A2"].Interior.Color = 255.0;
                host.Sheet.Range["A3"].Font.Bold = true; // same as A1: not a step of its own
                host.Select("A1:A3");
                // Capture reads the formats of the selected cells. D1 is selected again next
                // because a cycle step applies to the selection.
                host.AddIn.PaintbrushCapture_Click(null);

                host.Select("D1");
                host.AddIn.PaintbrushCycle_Click(null);
                Assert.Equal(true, target.Font.Bold);
                host.AddIn.PaintbrushCycle_Click(null);
                // The second step applies A2's format as a whole, so the bold from the first step
                // is cleared, not kept.
                Assert.Equal(false, target.Font.Bold);
                Assert.Equal("0.0%", target.NumberFormat);
                Assert.Equal(255.0, target.Interior.Color);
                host.AddIn.PaintbrushCycle_Click(null); // wraps to the first, and the fill goes
                Assert.Equal(true, target.Font.Bold);
                // The first format has no fill, so wrapping back to it is expected to remove the
                // pattern.
                Assert.Equal((int)Excel.XlPattern.xlPatternNone, target.Interior.Pattern);

                host.Select("A2:A3"); // a new capture starts D1's cycle again at its first format
                host.AddIn.PaintbrushCapture_Click(null);
                host.Select("D1");
                host.AddIn.PaintbrushCycle_Click(null);
                // After capturing A2:A3, the first distinct format is A2's percent format. One
                // click showing it proves the cycle restarted instead of going on from where it
                // was.
                Assert.Equal("0.0%", target.NumberFormat);
            }
        }

        [Fact]
        public void Toggles_OnAMixedSelection_SetAllCells_ThenClearThem()
        {
            using (var host = new ExcelAddInHost())
            {
                var range = host.Select("A1:B1");
                host.Sheet.Range["A1"].Font.Superscript = true;
                host.Sheet.Range["A1"].Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
                // A1 has superscript and a top border, and B1 has wrap, so each toggle starts from
                // a mixed selection.
                host.Sheet.Range["B1"].WrapText = true;

                // On a mixed selection the first click of each toggle sets every cell and the
                // second clears them all. The whole-range reads only give one value when all cells
                // agree.
                host.AddIn.FootnoteToggle_Click(null);
                // The sum bar's effect is checked through the top edge's line style.
                host.AddIn.SumBar_Click(null);
                host.AddIn.WrapText_Click(null);
                Assert.Equal(true, range.Font.Superscript);
                Assert.Equal((int)Excel.XlLineStyle.xlContinuous, Top(range));
                Assert.Equal(true, range.WrapText);

                host.AddIn.FootnoteToggle_Click(null);
                host.AddIn.SumBar_Click(null);
                host.AddIn.WrapText_Click(null);
                Assert.Equal(false, range.Font.Superscript);
                Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, Top(range));
                Assert.Equal(false, range.WrapText);
            }
        }

        [Fact]
        public void ListCycle_NumbersOnlyFilledCells_AndLeaderDotsFollowTheFirstCell()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Value = "Revenue";
                host.Sheet.Range["A3"].Value = "Costs";
                // A2 is left empty. After three clicks, only A1 and A3 get numbered text formats,
                // and the count skips A2, so A3 is numbered 2.
                host.Select("A1:A3");
                for (int i = 0; i < 3; i++)
                    host.AddIn.ListCycle_Click(null);
                Assert.Equal("\"1. \"@", host.Sheet.Range["A1"].NumberFormat);
                Assert.Equal("General", host.Sheet.Range["A2"].NumberFormat);
                Assert.Equal("\"2. \"@", host.Sheet.Range["A3"].NumberFormat);
                // A fourth click is expected to return the list cell to General.
                host.AddIn.ListCycle_Click(null);
                Assert.Equal("General", host.Sheet.Range["A3"].NumberFormat);

                // Only A1 gets the leader-dot format. Because the toggle follows the first cell,
                // the first click clears all three cells to General and the second gives all three
                // the dots.
                host.Sheet.Range["A1"].NumberFormat = "@*.";
                host.AddIn.LeaderDots_Click(null);
                Assert.Equal("General", host.Sheet.Range["A1:A3"].NumberFormat);
                host.AddIn.LeaderDots_Click(null);
                Assert.Equal("@*.", host.Sheet.Range["A1:A3"].NumberFormat);
            }
        }
    }
}
