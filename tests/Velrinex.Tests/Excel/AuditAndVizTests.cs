/*
 * Drives the add-in's ribbon callbacks against the workbook in ExcelAddInHost, then reads back the
 * selection, trace arrows and cell fills they leave. ModalDialogs answers each form the callbacks
 * open. The trace tests use it to capture the listed cells and pick one, and the model check test
 * uses it to collect the text shown. The tests cover tracing precedents and dependents across
 * sheets, toggling auto-trace arrows, flagging hard-coded numbers and errors, and simplifying a
 * formula by evaluating a call. They also cover shading cells by dependency or by how many cells
 * an input drives.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class AuditAndVizTests
    {
        /// <summary>
        /// The ColorIndex Excel reports for a cell with no fill, used to tell shaded cells from
        /// plain ones.
        /// </summary>
        private const int XlNone = -4142;

        private static Excel.Worksheet AddSheet(ExcelAddInHost host, string name)
        {
            // Adding a sheet makes it active, so Sheet1 is activated again before the test selects
            // cells on it.
            var ws = (Excel.Worksheet)host.Workbook.Worksheets.Add(After: host.Sheet);
            ws.Name = name;
            ((Excel._Worksheet)host.Sheet).Activate();
            return ws;
        }

        /// <summary>Runs a trace callback; the dialog picks the item named pick (or cancels) and its items come back.</summary>
        private static List<string> Trace(ExcelAddInHost host, System.Action click, string pick)
        {
            // Forms without a list box just get OK. A list's items are captured first; a null pick
            // then cancels, and a name not in the list gives index -1, which clears the selection.
            var items = new List<string>();
            using (new ModalDialogs(form =>
            {
                var list = form.Controls.OfType<ListBox>().FirstOrDefault();
                if (list == null) return DialogResult.OK;
                items.AddRange(list.Items.Cast<string>());
                if (pick == null) return DialogResult.Cancel;
                list.SelectedIndex = items.IndexOf(pick);
                return DialogResult.OK;
            }))
            {
                click();
            }
            return items;
        }

        private static string ActiveAddress(ExcelAddInHost host)
        {
            // Address[false, false] gives the relative form, such as C1 without dollar signs,
            // prefixed with the sheet name.
            return host.App.ActiveCell.Worksheet.Name + "!" + host.App.ActiveCell.Address[false, false];
        }

        [Fact]
        public void J16_TraceIn_GoesToChosenPrecedentOnAnotherSheet_AndLastAuditedCellComesBack()
        {
            using (var host = new ExcelAddInHost())
            {
                var data = AddSheet(host, "Data");
                data.Range["A1"].Value2 = 3.0;
                host.Sheet.Range["A1"].Value2 = 5.0;
                // The precedents are Data!A1, Sheet1!A1 and a cell in another workbook, which the
                // list leaves out.
                host.Sheet.Range["C1"].Formula = "=Data!A1+A1+[Other.xlsx]Data!B9";
                host.Select("C1");

                var items = Trace(host, () => host.AddIn.TraceIn_Click(null), "Data!A1");
                Assert.Equal(new[] { "Data!A1", "Sheet1!A1" }, items);
                // Picking Data!A1 moves the selection onto the other sheet.
                Assert.Equal("Data!A1", ActiveAddress(host));

                // Returns to the cell the trace started from.
                host.AddIn.LastAuditedCell_Click(null);
                Assert.Equal("Sheet1!C1", ActiveAddress(host));
            }
        }

        [Fact]
        public void TraceOut_FindsDependentsOnEverySheet_NotOtherSheetsOrWorkbooksCells()
        {
            using (var host = new ExcelAddInHost())
            {
                var data = AddSheet(host, "Data");
                host.Sheet.Range["A2"].Value2 = 1.0;
                host.Sheet.Range["B1"].Formula = "=A2*2";
                // A2's dependents are B1 directly, B2 through the full column A:A, and Data!B1
                // through its Sheet1 range. Data!B2 and Data!B3 name an A2 on another sheet or in
                // another workbook.
                host.Sheet.Range["B2"].Formula = "=SUM(A:A)";
                data.Range["B1"].Formula = "=SUM(Sheet1!A1:A3)";
                data.Range["B2"].Formula = "=A2";                      // Data's own A2
                data.Range["B3"].Formula = "=[Other.xlsx]Sheet1!A2";   // another workbook's A2
                host.Select("A2");

                var items = Trace(host, () => host.AddIn.TraceOut_Click(null), null);

                Assert.Equal(new[] { "Sheet1!B1", "Sheet1!B2", "Data!B1" }, items);
                // Cancelling the dialog leaves the selection where it was.
                Assert.Equal("Sheet1!A2", ActiveAddress(host));
            }
        }

        [Fact]
        public void AutoTrace_TogglesRedrawTheSelectionsArrowsPerDirection_ShowAllAndClearArrows()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].Value2 = 1.0;
                host.Sheet.Range["B1"].Formula = "=A1*2";
                host.Sheet.Range["C1"].Formula = "=B1+1";
                host.Select("B1");

                host.AddIn.AutoTracePrecedents_Click(null);
                Assert.Equal(new[] { "A1->B1" }, host.Sheet.TraceArrows);
                host.Select("C1");
                // Auto-trace redraws for each new selection, so on C1 only its precedent arrow
                // shows.
                Assert.Equal(new[] { "B1->C1" }, host.Sheet.TraceArrows);
                host.Select("B1");
                host.AddIn.AutoTraceDependents_Click(null);
                // With both directions on, B1 shows both its precedent arrow and its dependent
                // arrow.
                Assert.Equal(new[] { "A1->B1", "B1->C1" }, host.Sheet.TraceArrows);

                // Each click toggles one direction off, leaving only the other direction's arrows
                // until both are off.
                host.AddIn.AutoTracePrecedents_Click(null);
                Assert.Equal(new[] { "B1->C1" }, host.Sheet.TraceArrows);
                host.AddIn.AutoTraceDependents_Click(null);
                Assert.Empty(host.Sheet.TraceArrows);

                host.Select("B1:C1");
                // ShowAllPrecedents draws arrows for every cell in the selection, not just the
                // active cell.
                host.AddIn.ShowAllPrecedents_Click(null);
                Assert.Equal(new[] { "A1->B1", "B1->C1" }, host.Sheet.TraceArrows);
                host.AddIn.ClearArrows_Click(null);
                Assert.Empty(host.Sheet.TraceArrows);
            }
        }

        [Fact]
        public void ModelCheck_FlagsErrorsAndTypedNumbers_SimplifyReplacesCallsByValues()
        {
            using (var host = new ExcelAddInHost())
            {
                string path = System.IO.Path.GetTempFileName();
                // A workbook described as JSON, in which B2 holds =A1/A3 with a stored #DIV/0!
                // error; the file is deleted once it is open.
                System.IO.File.WriteAllText(path, "{ \"sheets\": [ { \"name\": \"Model\", \"cells\": { \"B2\": { \"f\": \"=A1/A3\", \"e\": \"#DIV/0!\" } } } ] }");
                var ws = (Excel.Worksheet)host.App.Workbooks.Open(path).Worksheets[1];
                System.IO.File.Delete(path);
                ws.Range["A1"].Value2 = 4.0;
                ws.Range["A2"].Value2 = 8.0;
                ws.Range["B1"].Formula = "=A1*1.2";
                // The numbers here are a row reference, digits inside a text literal and digits in
                // a function name, and none of them counts as hard-coded.
                ws.Range["B3"].Formula = "=SUM(1:2)&\"x 7\"&LOG10(A1)";
                var shown = new List<string>();
                // LegendForm gets null and every other dialog gets OK; Shown holds strings from
                // the dialogs displayed, searched below for the report.
                using (var dialogs = new ModalDialogs(f => f is Velrinex.Excel.Dialogs.LegendForm ? (DialogResult?)null : DialogResult.OK))
                {
                    host.AddIn.ModelCheck_Click(null);
                    shown = dialogs.Shown;
                }
                string report = shown.Last(s => s.Contains("Model Check:"));
                Assert.Contains("B1: hard-coded 1.2 in =A1*1.2", report);
                Assert.Contains("B2: error #DIV/0!", report);
                Assert.DoesNotContain("B3", report);

                // SUM(A1:A2) evaluates to 4 + 8 = 12 and is replaced. The MAX call, whose string
                // argument holds a parenthesis, and the bare A1 stay as written.
                ws.Range["C1"].Formula = "=SUM(A1:A2)*2+MAX(A1,\"(\")+A1";
                ws.Range["C1"].Select();
                host.AddIn.SimplifyFormula_Click(null);
                Assert.Equal("=12*2+MAX(A1,\"(\")+A1", ws.Range["C1"].Formula);
            }
        }

        [Fact]
        public void J17_DependencyDensity_PaintsEveryVisibleSheetInWorkbookScope_AndClearRestores()
        {
            using (var host = new ExcelAddInHost())
            using (new ModalDialogs(f => null))
            {
                var data = AddSheet(host, "Data");
                host.Sheet.Range["A1"].Value2 = 5.0;
                host.Sheet.Range["B1"].Formula = "=A1*2";
                data.Range["A1"].Value2 = 1.0;
                data.Range["B1"].Formula = "=A1+Sheet1!A1";
                host.Select("A1");

                // The second argument is the toggle's pressed state, here switching the scope to
                // the whole workbook.
                host.AddIn.VizScopeWorkbook_Click(null, true);
                Assert.True(host.AddIn.VizScopeWorkbook_GetPressed(null));
                host.AddIn.VizDependencyDirect_Click(null);

                // A1 on each sheet feeds a formula, so both are shaded; Sheet1!B1 feeds nothing
                // and keeps no fill.
                Assert.NotEqual(XlNone, (int)host.Sheet.Range["A1"].Interior.ColorIndex);
                Assert.NotEqual(XlNone, (int)data.Range["A1"].Interior.ColorIndex);
                Assert.Equal(XlNone, (int)host.Sheet.Range["B1"].Interior.ColorIndex);

                // Clearing removes the fill on both sheets.
                host.AddIn.VizClear_Click(null);
                Assert.Equal(XlNone, (int)host.Sheet.Range["A1"].Interior.ColorIndex);
                Assert.Equal(XlNone, (int)data.Range["A1"].Interior.ColorIndex);
            }
        }

        [Fact]
        public void KeyInputsDriver_ShadesInputsByTheCellsTheyDrive_NotFormulasOrUnusedInputs()
        {
            using (var host = new ExcelAddInHost())
            using (new ModalDialogs(f => null))
            {
                var ws = host.Sheet;
                ws.Range["A1"].Value2 = 5.0;        // drives B1, C1, D1
                ws.Range["A2"].Value2 = 7.0;        // drives D1
                ws.Range["A3"].Value2 = 9.0;        // drives nothing
                ws.Range["B1"].Formula = "=A1*2";
                ws.Range["C1"].Formula = "=B1+1";
                ws.Range["D1"].Formula = "=C1+A2";
                host.Select("A1");

                host.AddIn.VizKeyInputsDriver_Click(null);

                // A1 drives three formula cells, directly or through others, and A2 drives only
                // one, so their fills differ.
                double strong = (double)ws.Range["A1"].Interior.Color, weak = (double)ws.Range["A2"].Interior.Color;
                Assert.NotEqual(strong, weak);
                // An input that drives nothing and a formula cell both stay unfilled.
                Assert.Equal(XlNone, (int)ws.Range["A3"].Interior.ColorIndex);
                Assert.Equal(XlNone, (int)ws.Range["B1"].Interior.ColorIndex);
            }
        }
    }
}
