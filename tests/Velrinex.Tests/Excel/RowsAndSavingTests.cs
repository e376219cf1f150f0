/*
 * Exercises the row and file commands through ExcelAddInHost: grouping hidden rows, Save As and
 * Reopen, Prepare To Share, removing unused names, versioned saves, the row height cycle and
 * copying row settings. Tests that need a saved file build it in a fresh temp folder, some by
 * writing the host's JSON workbook format and opening it. The add-in's dialogs are answered
 * through ModalDialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Excel.Dialogs;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class RowsAndSavingTests
    {
        /// <summary>
        /// Creates a new GUID-named folder on each call, so tests never share or overwrite files.
        /// </summary>
        private static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "velrinex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Reads the first sheet of whichever workbook is active, which after Reopen or Open is not
        /// host.Workbook.
        /// </summary>
        private static Excel.Worksheet ActiveSheet(ExcelAddInHost host) => (Excel.Worksheet)host.App.ActiveWorkbook.Sheets[1];

        // J13: hidden rows become a collapsed group that the expand/collapse buttons open and close.
        [Fact]
        public void ProperHide_TurnsHiddenRowsIntoACollapsedGroup()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1:A6"].Value = 1;
                host.Select("A3:A4");
                host.AddIn.HideRow_Click(null);

                // Rows 3 and 4 were hidden plainly. ProperHide puts them in an outline group at
                // level 2, still hidden, and leaves row 5 at level 1.
                host.AddIn.ProperHide_Click(null);
                Assert.Equal(2, (int)host.Sheet.Range["A3"].EntireRow.OutlineLevel);
                Assert.Equal(2, (int)host.Sheet.Range["A4"].EntireRow.OutlineLevel);
                Assert.Equal(1, (int)host.Sheet.Range["A5"].EntireRow.OutlineLevel);
                Assert.True((bool)host.Sheet.Range["A3:A4"].EntireRow.Hidden);

                host.AddIn.ExpandAllRows_Click(null);
                Assert.False((bool)host.Sheet.Range["A3"].EntireRow.Hidden);
                Assert.False((bool)host.Sheet.Range["A4"].EntireRow.Hidden);

                // Collapse hides the group again without touching row 5.
                host.AddIn.CollapseAllRows_Click(null);
                Assert.True((bool)host.Sheet.Range["A4"].EntireRow.Hidden);
                Assert.False((bool)host.Sheet.Range["A5"].EntireRow.Hidden);
            }
        }

        // J14: Save As writes the file the user names; Reopen drops the unsaved edit (an unsaved
        // workbook, which has no file, stays open).
        [Fact]
        public void QuickSaveAs_ThenReopen_RestoresTheSavedFile()
        {
            string dir = TempFolder();
            string path = Path.Combine(dir, "Plan.xlsx");
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form =>
            {
                // The answer writes the target path into the dialog's only text box.
                form.Controls.OfType<TextBox>().Single().Text = path;
                return DialogResult.OK;
            }))
            {
                host.Sheet.Range["A1"].Value = "saved";
                // The workbook has no file yet, so Reopen keeps the same instance active.
                host.AddIn.Reopen_Click(null);
                Assert.Same(host.Workbook, host.App.ActiveWorkbook);

                host.AddIn.QuickSaveAs_Click(null);
                Assert.True(File.Exists(path));
                Assert.Equal(path, host.Workbook.FullName);

                host.Sheet.Range["A1"].Value = "edited";
                host.AddIn.Reopen_Click(null);
                // Now the file exists, so Reopen drops "edited" and opens a new Workbook object,
                // and A1 reads back "saved".
                Assert.NotSame(host.Workbook, host.App.ActiveWorkbook);
                Assert.Equal("saved", (string)ActiveSheet(host).Range["A1"].Value);
            }
        }

        // J15: the dialog's defaults replace formulas with values, and the result is shown.
        [Fact]
        public void PrepareToShare_ReplacesFormulasWithValues()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form =>
            {
                // Forms other than the share dialog, such as the result message, close with OK.
                // The share dialog is driven by clicking its button, and returning null leaves
                // closing to that click.
                if (!(form is PrepareToShareDialog)) return DialogResult.OK;
                form.Controls.OfType<Button>().Single(b => b.Text == "Prepare To Share").PerformClick();
                return null;
            }))
            {
                string path = Path.Combine(TempFolder(), "Share.xlsx");
                // A2 holds =A1*2 with a cached value of 4, which is the value that must remain
                // once the formula is gone.
                File.WriteAllText(path, "{\"sheets\":[{\"name\":\"Data\",\"cells\":{\"A1\":2,\"A2\":{\"f\":\"=A1*2\",\"v\":4}}}]}");
                host.App.Workbooks.Open(path);

                host.AddIn.PrepareToShare_Click(null);

                Excel.Range cell = ActiveSheet(host).Range["A2"];
                Assert.False((bool)cell.HasFormula);
                Assert.Equal(4.0, Convert.ToDouble(cell.Value));
                Assert.Contains(dialogs.Shown, s => s.Contains("Replaced 1 formulas with values"));
            }
        }

        // Cancelling the dialog (closing it without its green button) changes nothing.
        [Fact]
        public void PrepareToShare_Cancelled_LeavesTheWorkbook()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form => DialogResult.Cancel))
            {
                host.Sheet.Range["A2"].Formula = "=1+1";
                host.AddIn.PrepareToShare_Click(null);
                Assert.True((bool)host.Sheet.Range["A2"].HasFormula);
                Assert.Single(dialogs.Shown);
            }
        }

        // Optimize removes a name no formula uses and keeps the one a formula names.
        [Fact]
        public void OptimizeFile_RemovesOnlyUnusedNames()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(form => DialogResult.Yes))
            {
                string path = Path.Combine(TempFolder(), "Names.xlsx");
                // Rate is used by A2's formula, while Spare, pointing at B1, is used by none, so
                // only Spare should go.
                File.WriteAllText(path, "{\"sheets\":[{\"name\":\"Data\",\"cells\":{\"A1\":2,\"A2\":\"=Rate*2\"}}]," +
                    "\"names\":[{\"name\":\"Rate\",\"refersTo\":\"=Data!$A$1\"},{\"name\":\"Spare\",\"refersTo\":\"=Data!$B$1\"}]}");
                Excel.Workbook wb = host.App.Workbooks.Open(path);

                host.AddIn.OptimizeFile_Click(null);

                Assert.Equal(new[] { "Rate" }, wb.Names.Cast<Excel.Name>().Select(n => n.Name).ToArray());
                Assert.Contains(dialogs.Shown, s => s.Contains("Names removed: 1"));
            }
        }

        // Versions start at _v2 and take the first free number.
        [Fact]
        public void QuickSaveUp_TakesTheFirstFreeVersion()
        {
            string dir = TempFolder();
            using (var host = new ExcelAddInHost())
            {
                host.Workbook.SaveAs(Path.Combine(dir, "Model.xlsx"));
                host.AddIn.QuickSaveUp_Click(null);
                Assert.Equal(Path.Combine(dir, "Model_v2.xlsx"), host.Workbook.FullName);

                // Saving back as Model.xlsx leaves Model_v2.xlsx on disk, so the next version is
                // _v3.
                host.Workbook.SaveAs(Path.Combine(dir, "Model.xlsx"));
                host.AddIn.QuickSaveUp_Click(null);
                Assert.Equal(Path.Combine(dir, "Model_v3.xlsx"), host.Workbook.FullName);
            }
        }

        // Heights step up through the list and wrap from the tallest to the first.
        [Fact]
        public void RowHeightCycle_StepsUpAndWraps()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Select("B2:C3");
                // From the sheet's starting height the cycle goes to 20 and then 30, wraps to 10,
                // then goes to 15.
                foreach (double expected in new double[] { 20, 30, 10, 15 })
                {
                    host.AddIn.RowHeightCycle_Click(null);
                    // RowHeight is read through column A, since it belongs to the whole of rows 2
                    // and 3.
                    Assert.Equal(expected, (double)host.Sheet.Range["A2:A3"].RowHeight);
                }
            }
        }

        // Captured rows repeat over a longer selection; a hidden row keeps its hidden state.
        [Fact]
        public void PasteRowColumnInfo_RepeatsTheCapturedRows()
        {
            using (var host = new ExcelAddInHost())
            {
                host.Sheet.Range["A1"].EntireRow.RowHeight = 30;
                host.Sheet.Range["A2"].EntireRow.Hidden = true;
                host.Sheet.Range["A2"].EntireRow.OutlineLevel = 2;
                host.Select("A1:A2");
                host.AddIn.CopyRowColumnInfo_Click(null);

                host.Select("A5:A8");
                // The captured pair (a 30-high row, then a hidden level-2 row) repeats twice over
                // A5:A8. Rows 5 and 7 take height 30, rows 6 and 8 are hidden at level 2, and row
                // 7 stays at level 1.
                host.AddIn.PasteRowColumnInfo_Click(null);

                Assert.Equal(30.0, (double)host.Sheet.Range["A5"].RowHeight);
                Assert.Equal(30.0, (double)host.Sheet.Range["A7"].RowHeight);
                Assert.True((bool)host.Sheet.Range["A6"].EntireRow.Hidden);
                Assert.True((bool)host.Sheet.Range["A8"].EntireRow.Hidden);
                Assert.Equal(2, (int)host.Sheet.Range["A8"].EntireRow.OutlineLevel);
                Assert.Equal(1, (int)host.Sheet.Range["A7"].EntireRow.OutlineLevel);
            }
        }
    }
}
