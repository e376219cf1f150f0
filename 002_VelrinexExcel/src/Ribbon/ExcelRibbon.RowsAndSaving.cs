using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Velrinex.Excel.Dialogs;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Row/column tools (J13), save tools (J14), workbook clean-up and sharing (J15).
    /// </summary>
    public partial class ExcelRibbon
    {
        #region Row/Column Tools

        /// <summary>Cycles the selected rows through the listed heights.</summary>
        public void RowHeightCycle_Click(IRibbonControl control)
        {
            try { PowerTools.CycleRowHeight(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Cycles the selected columns through the listed widths.</summary>
        public void ColumnWidthCycle_Click(IRibbonControl control)
        {
            try { PowerTools.CycleColumnWidth(SelectedRange); } catch (Exception) { }
        }

        /// <summary>AutoFits the heights of the selected rows.</summary>
        public void AutoFitHeight_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireRow.AutoFit(); } catch (Exception) { }
        }

        /// <summary>AutoFits the widths of the selected columns.</summary>
        public void AutoFitWidth_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireColumn.AutoFit(); } catch (Exception) { }
        }

        /// <summary>Inserts as many rows as are selected, above the selection.</summary>
        public void InsertRow_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireRow.Insert(); } catch (Exception) { }
        }

        /// <summary>Inserts as many columns as are selected, left of the selection.</summary>
        public void InsertColumn_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireColumn.Insert(); } catch (Exception) { }
        }

        /// <summary>Deletes the selected rows.</summary>
        public void DeleteRow_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireRow.Delete(); } catch (Exception) { }
        }

        /// <summary>Deletes the selected columns.</summary>
        public void DeleteColumn_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireColumn.Delete(); } catch (Exception) { }
        }

        /// <summary>Groups the selected rows one outline level deeper.</summary>
        public void GroupRow_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireRow.Group(); } catch (Exception) { }
        }

        /// <summary>Groups the selected columns one outline level deeper.</summary>
        public void GroupColumn_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireColumn.Group(); } catch (Exception) { }
        }

        /// <summary>Takes the selected rows one outline level up.</summary>
        public void UngroupRow_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireRow.Ungroup(); } catch (Exception) { }
        }

        /// <summary>Takes the selected columns one outline level up.</summary>
        public void UngroupColumn_Click(IRibbonControl control)
        {
            try { SelectedRange?.EntireColumn.Ungroup(); } catch (Exception) { }
        }

        /// <summary>Hides the selected rows.</summary>
        public void HideRow_Click(IRibbonControl control)
        {
            try { Excel.Range sel = SelectedRange; if (sel != null) sel.EntireRow.Hidden = true; } catch (Exception) { }
        }

        /// <summary>Hides the selected columns.</summary>
        public void HideColumn_Click(IRibbonControl control)
        {
            try { Excel.Range sel = SelectedRange; if (sel != null) sel.EntireColumn.Hidden = true; } catch (Exception) { }
        }

        /// <summary>Shows the hidden rows within the selection.</summary>
        public void UnhideRow_Click(IRibbonControl control)
        {
            try { Excel.Range sel = SelectedRange; if (sel != null) sel.EntireRow.Hidden = false; } catch (Exception) { }
        }

        /// <summary>Shows the hidden columns within the selection.</summary>
        public void UnhideColumn_Click(IRibbonControl control)
        {
            try { Excel.Range sel = SelectedRange; if (sel != null) sel.EntireColumn.Hidden = false; } catch (Exception) { }
        }

        /// <summary>Opens every row group of the active sheet.</summary>
        public void ExpandAllRows_Click(IRibbonControl control)
        {
            try { PowerTools.ExpandAllGroups("Rows"); } catch (Exception) { }
        }

        /// <summary>Opens every column group of the active sheet.</summary>
        public void ExpandAllColumns_Click(IRibbonControl control)
        {
            try { PowerTools.ExpandAllGroups("Columns"); } catch (Exception) { }
        }

        /// <summary>Closes every row group of the active sheet.</summary>
        public void CollapseAllRows_Click(IRibbonControl control)
        {
            try { PowerTools.CollapseAllGroups("Rows"); } catch (Exception) { }
        }

        /// <summary>Closes every column group of the active sheet.</summary>
        public void CollapseAllColumns_Click(IRibbonControl control)
        {
            try { PowerTools.CollapseAllGroups("Columns"); } catch (Exception) { }
        }

        /// <summary>Turns hidden rows and columns into collapsed groups.</summary>
        public void ProperHide_Click(IRibbonControl control)
        {
            try { PowerTools.ProperHide(); } catch (Exception) { }
        }

        /// <summary>Captures the selection's row/column sizes, hidden and group state.</summary>
        public void CopyRowColumnInfo_Click(IRibbonControl control)
        {
            try { PowerTools.CopyRowColumnInfo(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Applies the captured row/column info to the selection.</summary>
        public void PasteRowColumnInfo_Click(IRibbonControl control)
        {
            try { PowerTools.PasteRowColumnInfo(SelectedRange); } catch (Exception) { }
        }

        #endregion

        #region Save Tools

        /// <summary>Saves the active workbook.</summary>
        public void QuickSave_Click(IRibbonControl control)
        {
            try { PowerTools.QuickSave(); } catch (Exception) { }
        }

        /// <summary>Saves every open workbook.</summary>
        public void QuickSaveAll_Click(IRibbonControl control)
        {
            try { PowerTools.QuickSaveAll(); } catch (Exception) { }
        }

        /// <summary>Saves the active workbook under a name the user gives.</summary>
        public void QuickSaveAs_Click(IRibbonControl control)
        {
            try { PowerTools.QuickSaveAs(); } catch (Exception) { }
        }

        /// <summary>Saves the active workbook as its next free _vN version; a failure is shown.</summary>
        public void QuickSaveUp_Click(IRibbonControl control)
        {
            try
            {
                PowerTools.QuickSaveUp();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Quick Save Up failed: " + ex.Message, "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Closes the active workbook and opens its file again.</summary>
        public void Reopen_Click(IRibbonControl control)
        {
            try { PowerTools.ReopenWorkbook(); } catch (Exception) { }
        }

        #endregion

        #region Workbook Clean-up and Sharing

        /// <summary>Asks for the clean-up choices, runs them and shows what was done.</summary>
        public void PrepareToShare_Click(IRibbonControl control)
        {
            try
            {
                using (var dialog = new PrepareToShareDialog())
                {
                    dialog.ShowDialog();
                    if (!dialog.Applied) return;
                    string result = PrepareToShare.Execute(dialog);
                    MessageBox.Show(result, "Prepare To Share", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the workbook's figures, and on Yes removes unused names and styles and saves;
        /// external links found are broken only on a second Yes.
        /// </summary>
        public void OptimizeFile_Click(IRibbonControl control)
        {
            try
            {
                Excel.Workbook wb = App?.ActiveWorkbook;
                if (wb == null) return;
                var before = FileOptimizer.GetWorkbookStats(wb);
                if (MessageBox.Show(
                        $"Named ranges: {before["NamedRangesCount"]}\nCustom styles: {before["StylesCount"]}\n" +
                        $"External links: {before["ExternalLinksCount"]}\nSheets: {before["SheetsCount"]}\nUsed range: {before["UsedRangeSize"]}\n\n" +
                        "Remove unused names and styles and save the workbook?",
                        "Optimize File", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                var stats = FileOptimizer.ReduceFileSize(wb);
                MessageBox.Show(
                    $"Names removed: {stats["NamesRemoved"]}\nStyles removed: {stats["StylesRemoved"]}\n" +
                    $"File size: {stats["BeforeSize"]} KB → {stats["AfterSize"]} KB",
                    "Optimize File", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if ((int)stats["ExternalLinks"] > 0 &&
                    MessageBox.Show($"{stats["ExternalLinks"]} external link(s) found. Break them?", "Optimize File",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    FileOptimizer.RemoveExternalLinks(wb, true);
            }
            catch (Exception) { }
        }

        /// <summary>Deletes the comments and notes of the selection.</summary>
        public void DeleteCommentsNotes_Click(IRibbonControl control)
        {
            try { PowerTools.DeleteCommentsAndNotes(SelectedRange); } catch (Exception) { }
        }

        #endregion
    }
}
