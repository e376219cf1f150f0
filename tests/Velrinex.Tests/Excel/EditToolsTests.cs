/*
 * Covers the add-in's editing and navigation handlers: replacing a TRANSPOSE array with links,
 * exact paste, page-break and print-area commands, a cross-sheet watch list, sheet activation,
 * go-to-max and jump-right, text cleaning, paste hints and sign flipping. Each test fills cells
 * through ExcelAddInHost, selects the range a handler works on, clicks it and reads back cells or
 * the active cell. ActiveCell writes a position as sheet name plus relative address, so a move
 * across sheets compares as one string. ToZeroBased lets a Formula array from Excel be compared
 * with a C# array literal.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class EditToolsTests
    {
        // J7: a TRANSPOSE array becomes direct links to its source cells.
        [Fact]
        public void Untranspose_ReplacesTheArrayWithLinks()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1:C2"].Value = new object[,] { { 1, 2, 3 }, { 4, 5, 6 } };
                host.Sheet.Range["E1:F3"].FormulaArray = "=TRANSPOSE(A1:C2)";
                // Selecting one cell inside the array is enough, because the whole E1:F3 block is
                // expected to change.
                host.Select("F2");

                host.AddIn.Untranspose_Click(null);

                // E1:F3 is A1:C2 turned on its side: E1 links A1, F1 links A2, E2 links B1, and so
                // on. Formula returns a one-based array, so it is rebased before the comparison.
                Assert.Equal(new object[,] { { "=A1", "=A2" }, { "=B1", "=B2" }, { "=C1", "=C2" } }, ToZeroBased(host.Sheet.Range["E1:F3"].Formula));
                Assert.False((bool)host.Sheet.Range["E1:F3"].HasArray);
            }
        }

        // J8: a copied block is pasted with its formula text unchanged.
        [Fact]
        public void PasteExact_KeepsTheCopiedReferences()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Formula = "=C1*2";
                host.Sheet.Range["A2"].Formula = "=C2*2";
                // A normal paste from A1 to D5 shifts relative references three columns right and
                // four rows down, turning C1 into F5. Exact paste is expected to keep C1.
                host.Select("A1:A2").Copy();
                host.Select("D5");

                host.AddIn.PasteExact_Click(null);

                Assert.Equal("=C1*2", host.Sheet.Range["D5"].Formula);
                Assert.Equal("=C2*2", host.Sheet.Range["D6"].Formula);
            }
        }

        // J9: page breaks are hidden on every sheet; the print area follows the selection.
        [Fact]
        public void HidePageBreaksAndSmartPrintArea()
        {
            using (var host = new ExcelAddInHost())
            {
                // The second sheet shows that page breaks are hidden on every sheet, not only the
                // active one.
                Excel.Worksheet second = host.Workbook.Sheets.Add(After: host.Sheet);
                host.Sheet.DisplayPageBreaks = true;
                second.DisplayPageBreaks = true;
                host.Select("B2:D9");

                host.AddIn.HidePageBreaks_Click(null);
                host.AddIn.SmartPrintArea_Click(null);

                Assert.False(host.Sheet.DisplayPageBreaks);
                Assert.False(second.DisplayPageBreaks);
                // The print area is expected as the selection's absolute address.
                Assert.Equal("$B$2:$D$9", host.Sheet.PageSetup.PrintArea);
            }
        }

        // J10: the watch list walks across sheets, including one whose name needs quoting.
        [Fact]
        public void Watches_NavigateAcrossSheets()
        {
            using (var host = new ExcelAddInHost())
            {
                Excel.Worksheet plan = host.Workbook.Sheets.Add(After: host.Sheet);
                plan.Name = "My Plan";
                host.Select("C3");
                host.AddIn.AddWatch_Click(null);
                plan.Range["B7"].Select();
                host.AddIn.AddWatch_Click(null);

                // The first Next goes to the first watch added, and the second crosses to My Plan.
                // After that watch is removed, Previous returns to C3, the only watch left.
                host.AddIn.NextWatch_Click(null);
                Assert.Equal("Sheet1!C3", ActiveCell(host));
                host.AddIn.NextWatch_Click(null);
                Assert.Equal("My Plan!B7", ActiveCell(host));
                host.AddIn.RemoveWatch_Click(null);
                host.AddIn.PreviousWatch_Click(null);
                Assert.Equal("Sheet1!C3", ActiveCell(host));
            }
        }

        // J11: the sheet picked in the dialog is activated; the next sheet loops round.
        [Fact]
        public void ActivateSheet_ActivatesThePickedSheet()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Workbook.Sheets.Add(After: host.Sheet);
                Excel.Worksheet third = host.Workbook.Sheets.Add(After: host.Workbook.Sheets[2]);
                third.Name = "Totals";
                // Sheet1 is activated first so the dialog's pick can be seen to change it. From
                // Totals, the last of three sheets, Next wraps back to Sheet1.
                host.Sheet.Activate();

                // The callback picks Totals in the dialog's only ListBox and answers OK.
                using (new ModalDialogs(form =>
                {
                    var list = form.Controls.OfType<ListBox>().Single();
                    list.SelectedItem = "Totals";
                    return DialogResult.OK;
                }))
                {
                    host.AddIn.ActivateSheet_Click(null);
                }
                Assert.Equal("Totals", ((Excel.Worksheet)host.App.ActiveSheet).Name);

                host.AddIn.NextSheetLoop_Click(null);
                Assert.Equal("Sheet1", ((Excel.Worksheet)host.App.ActiveSheet).Name);
            }
        }

        // J12: Go To Max picks the largest number; Jump Right stops at the first cell that differs.
        [Fact]
        public void GoToMaxAndJumpRight()
        {
            using (var host = new ExcelAddInHost())
            {
                // A2 holds text, which Go To Max is expected to skip. The largest number is 9, in
                // A3.
                host.Sheet.Range["A1:A4"].Value = new object[,] { { 3 }, { "x" }, { 9 }, { -2 } };
                host.Select("A1:A4");
                host.AddIn.GoToMax_Click(null);
                Assert.Equal("Sheet1!A3", ActiveCell(host));

                host.Sheet.Range["B6:D6"].Value = new object[,] { { 1, 2, 3 } };
                host.Sheet.Range["E6"].Formula = "=SUM(B6:D6)";
                host.Select("B6");
                // B6:D6 hold different values, yet the jump passes them. It is expected to stop at
                // E6, where constants give way to a formula.
                host.AddIn.JumpRight_Click(null);
                Assert.Equal("Sheet1!E6", ActiveCell(host));
            }
        }

        // CleanCells: control characters go and runs of spaces shrink in text; formulas and numbers stay.
        [Fact]
        public void CleanCells_CleansTextConstantsOnly()
        {
            using (var host = new ExcelAddInHost())
            {
                // The tab and the bell control character are removed, runs of spaces shrink to
                // one, and the ends are trimmed, leaving "Net income".
                host.Sheet.Range["A1"].Value = "  Net\t  income \u0007 ";
                // A formula that yields padded text is expected to keep its formula text
                // unchanged.
                host.Sheet.Range["A2"].Formula = "=\"  a  \"";
                host.Sheet.Range["A3"].Value = 12.5;
                host.Select("A1:A3");

                host.AddIn.CleanCells_Click(null);

                Assert.Equal("Net income", host.Sheet.Range["A1"].Value);
                Assert.Equal("=\"  a  \"", host.Sheet.Range["A2"].Formula);
                Assert.Equal(12.5, host.Sheet.Range["A3"].Value);
            }
        }

        // Untranspose: a source on another sheet is linked with its sheet name; a single-cell
        // TRANSPOSE fills its block from the anchor cell.
        [Fact]
        public void Untranspose_LinksAnotherSheetFromASingleCell()
        {
            using (var host = new ExcelAddInHost())
            {
                Excel.Worksheet data = host.Workbook.Sheets.Add(After: host.Sheet);
                data.Name = "Q1 Data";
                // A single-cell TRANSPOSE of the one-row A1:B1 is expected to fill B2 and B3, a
                // block one column wide.
                host.Sheet.Range["B2"].Formula = "=TRANSPOSE('Q1 Data'!A1:B1)";
                host.Select("B2");

                host.AddIn.Untranspose_Click(null);

                Assert.Equal("='Q1 Data'!A1", host.Sheet.Range["B2"].Formula);
                Assert.Equal("='Q1 Data'!B1", host.Sheet.Range["B3"].Formula);
            }
        }

        // Paste specials with nothing copied paste nothing and say why on the status bar.
        [Fact]
        public void PasteWithoutCopy_ShowsAHint()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Value = 5;
                host.Select("A1");

                // Nothing is on the clipboard, so A1 must keep 5. StatusBar is typed object, so it
                // is cast to string for the check.
                host.AddIn.PasteExact_Click(null);

                Assert.Contains("Paste Exact", (string)host.App.StatusBar);
                Assert.Equal(5.0, host.Sheet.Range["A1"].Value);
            }
        }

        // FlipSign negates every formula: a whole negated group is unwrapped, anything else is
        // wrapped, whatever it starts with.
        [Fact]
        public void FlipSign_NegatesEveryFormulaShape()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Formula = "=-(C1+D1)";
                host.Sheet.Range["A2"].Formula = "=(C1+D1)*2";
                host.Sheet.Range["A3"].Formula = "=-C1+D1";
                host.Sheet.Range["A4"].Formula = "=(C1)";
                host.Sheet.Range["A5"].Value = 7;
                host.Select("A1:A5");

                // A1 is one negated group, so it loses its "-( )". A2 starts with "(", but that
                // group closes before "*2", so it is wrapped. A3 negates only C1 and is wrapped
                // too. A4 is a plain group, not a negated one, so it is also wrapped. The constant
                // 7 becomes -7.
                host.AddIn.FlipSign_Click(null);

                Assert.Equal("=C1+D1", host.Sheet.Range["A1"].Formula);
                Assert.Equal("=-((C1+D1)*2)", host.Sheet.Range["A2"].Formula);
                Assert.Equal("=-(-C1+D1)", host.Sheet.Range["A3"].Formula);
                Assert.Equal("=-((C1))", host.Sheet.Range["A4"].Formula);
                Assert.Equal(-7.0, host.Sheet.Range["A5"].Value);
            }
        }

        private static string ActiveCell(ExcelAddInHost host)
        {
            Excel.Range cell = host.App.ActiveCell;
            // get_Address(false, false) gives the address without dollar signs, e.g. C3, so
            // expected values read "Sheet1!C3".
            return cell.Worksheet.Name + "!" + cell.get_Address(false, false);
        }

        private static object[,] ToZeroBased(object value)
        {
            // Excel returns arrays with a lower bound of 1. Each index is shifted by the source's
            // lower bound so the copy starts at 0, as C# literals do.
            var a = (object[,])value;
            var z = new object[a.GetLength(0), a.GetLength(1)];
            for (int r = 0; r < z.GetLength(0); r++)
                for (int c = 0; c < z.GetLength(1); c++)
                    z[r, c] = a[r + a.GetLowerBound(0), c + a.GetLowerBound(1)];
            return z;
        }
    }
}
