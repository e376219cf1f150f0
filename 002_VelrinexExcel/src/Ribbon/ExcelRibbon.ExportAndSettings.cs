using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Velrinex.Core.ColorPalette;
using Velrinex.Core.Dialogs;
using Velrinex.Core.Libraries;
using Velrinex.Core.Settings;
using Velrinex.Excel.Dialogs;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        private const string PersonalLibrary = "Personal";

        /// <summary>
        /// The personal library folder, the same one the PowerPoint add-in's shape library uses.
        /// </summary>
        private static string LibraryRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velrinex", "Library");

        private static LibraryManager NewPersonalLibrary() => new LibraryManager(LibraryRoot, "", "");

        /// <summary>Exports the active chart to PowerPoint as a linked graphic.</summary>
        public void ExportChart_Click(IRibbonControl control)
        {
            try { Export.ExportChartAsGraphic(App.ActiveChart, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the active chart, else the selected range as a picture, to PowerPoint.</summary>
        public void ExportToPPT_Click(IRibbonControl control)
        {
            ExportSelection("PowerPoint");
        }

        /// <summary>Exports the selected range to PowerPoint as a picture.</summary>
        public void ExportToPPT_AsImage_Click(IRibbonControl control)
        {
            try { Export.ExportRangeAsImage(SelectedRange, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the selected range to PowerPoint as a linked native table.</summary>
        public void ExportToPPT_AsTable_Click(IRibbonControl control)
        {
            try { Export.ExportRangeAsTable(SelectedRange, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the first selected cell's text to PowerPoint.</summary>
        public void ExportToPPT_AsText_Click(IRibbonControl control)
        {
            try { Export.ExportRangeAsText(SelectedRange, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the active chart to PowerPoint.</summary>
        public void ExportToPPT_AsChart_Click(IRibbonControl control)
        {
            try { Export.ExportChartAsGraphic(App.ActiveChart, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the selected range to PowerPoint as an embedded workbook.</summary>
        public void ExportToPPT_AsEmbedded_Click(IRibbonControl control)
        {
            try { Export.ExportAsEmbeddedWorkbook(SelectedRange, "PowerPoint"); } catch (Exception) { }
        }

        /// <summary>Exports the active chart, else the selected range as a picture, to Word.</summary>
        public void ExportToWord_Click(IRibbonControl control)
        {
            ExportSelection("Word");
        }

        private void ExportSelection(string destinationApp)
        {
            try
            {
                var chart = App.ActiveChart;
                if (chart != null)
                    Export.ExportChartAsGraphic(chart, destinationApp);
                else
                    Export.ExportRangeAsImage(SelectedRange, destinationApp);
            }
            catch (Exception) { }
        }

        /// <summary>Opens a model template workbook chosen from the library.</summary>
        public void InsertTemplate_Click(IRibbonControl control)
        {
            var item = PickLibraryItem("Insert Template", LibraryItemType.ModelTemplate);
            if (item == null) return;
            try { App.Workbooks.Open(item.FilePath); }
            catch (Exception ex) { ShowLibraryError(item, ex); }
        }

        /// <summary>Applies a chart template chosen from the library to the active chart.</summary>
        public void ChartLibrary_Click(IRibbonControl control)
        {
            if (App?.ActiveChart == null)
            {
                MessageBox.Show("Select a chart first.", "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var item = PickLibraryItem("Chart Library", LibraryItemType.ChartTemplate);
            if (item == null) return;
            try { App.ActiveChart.ApplyChartTemplate(item.FilePath); }
            catch (Exception ex) { ShowLibraryError(item, ex); }
        }

        /// <summary>Writes the text of a snippet chosen from the library into the active cell.</summary>
        public void TextSnippets_Click(IRibbonControl control)
        {
            var item = PickLibraryItem("Text Snippets", LibraryItemType.TextSnippet);
            if (item == null) return;
            try { App.ActiveCell.Value2 = File.ReadAllText(item.FilePath); }
            catch (Exception ex) { ShowLibraryError(item, ex); }
        }

        /// <summary>Lists the personal library and removes the item the user chooses.</summary>
        public void ManageLibraries_Click(IRibbonControl control)
        {
            try
            {
                var library = NewPersonalLibrary();
                using (var dialog = new LibraryPickerDialog("Manage Libraries", library.GetLibraryItems(PersonalLibrary), "Remove"))
                {
                    if (dialog.ShowDialog() != DialogResult.OK || dialog.SelectedItem == null) return;
                    library.Remove(PersonalLibrary, dialog.SelectedItem.Id);
                }
            }
            catch (Exception) { }
        }

        private static LibraryItem PickLibraryItem(string title, LibraryItemType type)
        {
            try
            {
                var items = NewPersonalLibrary().Search(null, type);
                if (items.Count == 0)
                {
                    MessageBox.Show("The library holds no items of this kind yet.", "Velrinex - " + title,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }
                using (var dialog = new LibraryPickerDialog(title, items, "Insert"))
                {
                    return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedItem : null;
                }
            }
            catch (Exception) { return null; }
        }

        private static void ShowLibraryError(LibraryItem item, Exception ex)
        {
            MessageBox.Show("Could not use library item \"" + item.Name + "\":\r\n" + ex.Message, "Velrinex",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>Opens the colour palette editor, which can import the active workbook's fill colours.</summary>
        public void ColorPalette_Click(IRibbonControl control)
        {
            try
            {
                using (var dialog = new ColorPaletteEditorDialog(Globals.ThisAddIn.ColorPalette, ActiveWorkbookFillColors))
                    dialog.ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The distinct solid fill colours of the used cells of every sheet of the active workbook.
        /// </summary>
        private static List<NamedColor> ActiveWorkbookFillColors()
        {
            var colors = new List<NamedColor>();
            var seen = new HashSet<string>();
            var workbook = App?.ActiveWorkbook;
            if (workbook == null) return colors;
            foreach (var sheet in workbook.Worksheets)
            {
                if (!(sheet is Excel.Worksheet ws)) continue;
                foreach (Excel.Range cell in ws.UsedRange.Cells)
                {
                    try
                    {
                        if (Convert.ToInt32(cell.Interior.Pattern) == (int)Excel.XlPattern.xlPatternNone) continue;
                        int ole = Convert.ToInt32(cell.Interior.Color);
                        string hex = string.Format("#{0:X2}{1:X2}{2:X2}", ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF);
                        if (seen.Add(hex)) colors.Add(new NamedColor { Name = hex, Color = hex });
                    }
                    catch (Exception) { }
                }
            }
            return colors;
        }

        /// <summary>Edits the font, fill and border colour cycles kept in settings.</summary>
        public void ColorCycles_Click(IRibbonControl control)
        {
            try
            {
                using (var dialog = new ColorCyclesDialog(SettingsManager.Instance))
                    dialog.ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>Edits the number format cycles and saves them to settings.</summary>
        public void NumberFormats_Click(IRibbonControl control)
        {
            try
            {
                using (var dialog = new NumberFormatsDialog(FormatCycles.GetAllCycles()))
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    FormatCycles.SetAllCycles(dialog.Cycles);
                    FormatCycles.SaveCyclesToSettings(SettingsManager.Instance);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Opens the keyboard shortcut editor.</summary>
        public void ShortcutManager_Click(IRibbonControl control)
        {
            try
            {
                using (var dialog = new ShortcutEditorDialog(Globals.ThisAddIn.ShortcutManager))
                    dialog.ShowDialog();
            }
            catch (Exception) { }
        }
    }
}
