/*
 * Tests the add-in's export, library and settings handlers. These cover sending ranges and charts
 * to PowerPoint or Word when neither is open, inserting library text snippets and chart templates,
 * and editing number formats, color palettes and color cycles through their dialogs. Library items
 * are written to the per-user library folder through LibraryManager before a host starts, and each
 * test that adds one removes it afterwards, through a handler or a finally block. ModalDialogs
 * callbacks answer the dialogs, and the message texts in its Shown list reveal which path a
 * handler took.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Core.Libraries;
using Velrinex.Core.Settings;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ExportAndSettingsTests
    {
        private static string LibraryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velrinex", "Library");

        private static LibraryItem AddToLibrary(string name, LibraryItemType type, string fileText)
        {
            // The item's text is written to a temp file with a unique name, and that file is given
            // to the library as the item's source.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, fileText);
            var item = new LibraryItem(name, type, "Tests", file) { CreatedBy = "tests" };
            new LibraryManager(LibraryRoot, "", "").Add("Personal", item);
            return item;
        }

        // Picks the list entry whose text starts with the name, then OK.
        private static DialogResult? Choose(Form form, string name)
        {
            // A form without a ListBox is simply confirmed.
            var list = form.Controls.OfType<ListBox>().FirstOrDefault();
            if (list == null) return DialogResult.OK;
            // FindIndex gives -1 when nothing matches, and a SelectedIndex of -1 leaves the list
            // with no selection.
            list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(o => o.ToString().StartsWith(name));
            return DialogResult.OK;
        }

        [Fact]
        public void J21_ExportToPPT_WithoutPowerPoint_TellsUserAndChangesNothing()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(f => DialogResult.OK))
            {
                host.Sheet.Range["A1"].Value2 = "Revenue";
                host.Sheet.Range["B1"].Value2 = 42.0;
                host.Select("A1:B1");

                host.AddIn.ExportToPPT_Click(null);
                host.AddIn.ExportToPPT_AsEmbedded_Click(null);

                // The linked and the embedded export each report the missing PowerPoint once. The
                // sheet keeps its values and gains no shapes.
                Assert.Equal(2, dialogs.Shown.Count(s => s.Contains("PowerPoint is not open")));
                Assert.Equal("Revenue", host.Sheet.Range["A1"].Value2);
                Assert.Equal(42.0, host.Sheet.Range["B1"].Value2);
                Assert.Equal(0, host.Sheet.Shapes.Count);
            }
        }

        [Fact]
        public void Export_DispatchesOnSelection_ChartNeedsSavedWorkbook_WordNeedsWord()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(f => DialogResult.OK))
            {
                var chartObject = ((Excel.ChartObjects)host.Sheet.ChartObjects()).Add(10, 10, 300, 200);
                chartObject.Select();
                // With a chart selected, the export takes the chart path, which needs the workbook
                // saved before it can create a linked chart.
                host.AddIn.ExportToPPT_Click(null);
                Assert.Contains("saved before creating a linked chart", dialogs.Shown.Last());

                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                // Saving to a temp path gives the workbook a file, so the next export gets past
                // that check to the PowerPoint one.
                host.Workbook.SaveAs(path);
                host.AddIn.ExportChart_Click(null);
                Assert.Contains("PowerPoint is not open", dialogs.Shown.Last());

                host.Sheet.Range["A1"].Value2 = "x";
                host.Select("A1");
                host.AddIn.ExportToWord_Click(null);
                Assert.Contains("Word is not open", dialogs.Shown.Last());
                File.Delete(path);
            }
        }

        [Fact]
        public void J22_TextSnippet_IsWrittenToActiveCell_AndManageLibrariesRemovesIt()
        {
            // The GUID suffix keeps the name unique in the shared library, so Choose matches only
            // this item.
            var snippet = AddToLibrary("Disclaimer " + Guid.NewGuid().ToString("N"), LibraryItemType.TextSnippet, "Figures are unaudited.");
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(f => Choose(f, snippet.Name)))
            {
                host.Select("C3");
                host.AddIn.TextSnippets_Click(null);
                Assert.Equal("Figures are unaudited.", host.Sheet.Range["C3"].Value2);

                // The same Choose callback picks the snippet in the library manager, and
                // afterwards the item is expected to be gone from the library.
                host.AddIn.ManageLibraries_Click(null);
                Assert.Null(new LibraryManager(LibraryRoot, "", "").GetItem(snippet.Id));
            }
        }

        [Fact]
        public void ChartLibrary_AppliesTemplateToActiveChart_AndAsksForAChartFirst()
        {
            // The template text is JSON giving a line chart with no legend.
            var template = AddToLibrary("Line " + Guid.NewGuid().ToString("N"), LibraryItemType.ChartTemplate, "{ \"ChartType\": \"xlLine\", \"HasLegend\": false }");
            try
            {
                using (var host = new ExcelAddInHost())
                using (var dialogs = new ModalDialogs(f => Choose(f, template.Name)))
                {
                    host.Select("A1");
                    host.AddIn.ChartLibrary_Click(null);
                    // With a cell selected, the handler only shows a message, and Single asserts
                    // that exactly one dialog appeared.
                    Assert.Contains("Select a chart first", dialogs.Shown.Single());

                    var chartObject = ((Excel.ChartObjects)host.Sheet.ChartObjects()).Add(10, 10, 300, 200);
                    chartObject.Select();
                    host.AddIn.ChartLibrary_Click(null);
                    Assert.Equal(Excel.XlChartType.xlLine, chartObject.Chart.ChartType);
                    Assert.False(chartObject.Chart.HasLegend);
                }
            }
            finally
            {
                new LibraryManager(LibraryRoot, "", "").Remove("Personal", template.Id);
            }
        }

        [Fact]
        public void J23_NumberFormats_EditedRowIsSavedToSettings()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(f =>
            {
                var grid = f.Controls.OfType<DataGridView>().Single();
                // Edits the second column of the first grid row and confirms. The edited format is
                // expected inside the general number cycle setting.
                grid.Rows[0].Cells[1].Value = "#,##0.000";
                return DialogResult.OK;
            }))
            {
                host.AddIn.NumberFormats_Click(null);

                Assert.Contains("#,##0.000", SettingsManager.Instance.GetString("Formats.GeneralNumberCycle", ""));
            }
        }

        [Fact]
        public void ColorPalette_ImportReplacesPaletteWithTheWorkbooksDistinctFills()
        {
            using (var host = new ExcelAddInHost())
            using (var dialogs = new ModalDialogs(f =>
            {
                // Every form other than the palette manager is answered Yes.
                if (f.Text != "Color Palette Manager") return DialogResult.Yes;
                // Clicked outside the timer's tick, so the tick can answer the message box it shows.
                f.BeginInvoke(new Action(() =>
                {
                    Controls(f).OfType<Button>().First(b => b.Text == "Import Excel Colors").PerformClick();
                    // Setting DialogResult on the modal form closes it with OK once the import
                    // click has run.
                    f.DialogResult = DialogResult.OK;
                }));
                return null;
            }))
            {
                // A1 and B1 share one fill, C3 has another, and D4 has text but no fill, so two
                // distinct colors are expected. Interior.Color holds red in its low byte, so
                // 0x0000FF reads as #FF0000 and 0x800000 as #000080.
                host.Sheet.Range["A1:B1"].Interior.Color = 0x0000FF;
                host.Sheet.Range["C3"].Interior.Color = 0x800000;
                host.Sheet.Range["D4"].Value2 = "no fill";

                host.AddIn.ColorPalette_Click(null);

                Assert.Contains(dialogs.Shown, s => s.Contains("Found 2 colors"));
                Assert.Equal(new[] { "#FF0000", "#000080" }, host.AddIn.ColorPalette.CurrentPalette.Colors.Select(c => c.Color));
            }
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each control before its children, so
        /// buttons nested in containers are found too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var grandChild in Controls(child)) yield return grandChild;
            }
        }

        [Fact]
        public void ColorCycles_OkSavesTheFillCycleTheServiceApplies_CancelSavesNothing()
        {
            using (var host = new ExcelAddInHost())
            {
                // The second TextBox holds the fill colors. Cancel must leave the saved fill list
                // without NOFILL.
                using (new ModalDialogs(f => { f.Controls.OfType<TextBox>().ElementAt(1).Text = "#000080\r\nNOFILL"; return DialogResult.Cancel; }))
                    host.AddIn.ColorCycles_Click(null);
                Assert.DoesNotContain("NOFILL", SettingsManager.Instance.GetString("Colors.ColorCycles.FillColors", ""));

                // The blank line and the spaces around NOFILL are expected to be dropped, so
                // exactly two entries are saved.
                using (new ModalDialogs(f => { f.Controls.OfType<TextBox>().ElementAt(1).Text = "#000080\r\n\r\n NOFILL "; return DialogResult.OK; }))
                    host.AddIn.ColorCycles_Click(null);
                Assert.Equal(new[] { "#000080", "NOFILL" },
                    SettingsManager.Instance.GetAllSettings().SelectToken("Colors.ColorCycles.FillColors").Select(t => t.ToString()));

                var cell = host.Select("D4");
                // A new FormatCycleService reads the saved cycle. D4 has no fill, so the first
                // step gives #000080, which Excel stores as 0x800000.
                new Velrinex.Excel.Services.FormatCycleService(host.App).CycleFillColor(cell);
                Assert.Equal(0x800000, Convert.ToInt32(cell.Interior.Color));
            }
        }
    }
}
