/*
 * Runs a chosen set of cleanup steps on an Excel workbook through COM interop, driven by boolean
 * flags read from a PrepareToShareDialog. Execute can first save and open a "_share" copy. It then
 * turns off screen updating and events, calls each enabled step in a fixed order on the target
 * workbook, and restores those two settings in a finally block. Most steps swallow exceptions per
 * sheet or per item and return a summary string, or null when nothing changed. Execute drops null
 * and empty results and joins the rest into a bulleted report. The steps share only the injected
 * Application, which some use to activate sheets, read the active window, clear watches or switch
 * alerts off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Velrinex.Excel.Dialogs;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Service that prepares a workbook for sharing by:
    /// - Replacing formulas with values
    /// - Removing or resetting various Excel features
    /// - Cleaning personal information
    /// </summary>
    public class PrepareToShareService
    {
        /// <summary>
        /// The Excel instance every step acts through: active workbook, Workbooks.Open,
        /// ScreenUpdating and EnableEvents, DisplayAlerts, ActiveWindow, ActiveSheet and Watches.
        /// </summary>
        private readonly Application _excelApp;

        public PrepareToShareService(Application excelApp)
        {
            // Stored without a null check, so a null application makes Execute throw on its first
            // access.
            _excelApp = excelApp;
        }

        /// <summary>
        /// Execute the prepare to share operation with the specified options
        /// </summary>
        public string Execute(PrepareToShareDialog options)
        {
            var wb = _excelApp.ActiveWorkbook;
            // Without an active workbook the method returns a message before anything is changed.
            if (wb == null)
                return "No active workbook.";

            // Starts as the active workbook; when a copy is made it is replaced by the opened
            // copy, so every step below edits the copy instead.
            Workbook targetWb = wb;
            // Decides whether the final Save runs; this method never saves the original workbook.
            bool copyCreated = false;

            // Create a copy if requested
            if (options.ApplyToCopy)
            {
                // Any failure while building the path, saving or opening the copy ends the call
                // with an error message before any step runs.
                try
                {
                    // Get the current file path
                    string originalPath = wb.FullName;
                    // Example: a FullName ending in "Report.xlsx" gives filename "Report" and
                    // extension ".xlsx", so the copy becomes "Report_share.xlsx" in the same
                    // directory.
                    string directory = Path.GetDirectoryName(originalPath);
                    string filename = Path.GetFileNameWithoutExtension(originalPath);
                    string extension = Path.GetExtension(originalPath);

                    // Create new file name with "_share" suffix
                    string sharePath = Path.Combine(directory, filename + "_share" + extension);

                    // Save a copy with the new name
                    wb.SaveCopyAs(sharePath);

                    // Open the copy and work on that instead
                    targetWb = _excelApp.Workbooks.Open(sharePath);
                    // Set only after Open succeeds, so a failed open never leads to a Save.
                    copyCreated = true;
                }
                catch (Exception ex)
                {
                    return $"Error creating copy: {ex.Message}";
                }
            }

            // Collects one entry per step that ran; null entries added here are removed after the
            // finally block.
            var results = new List<string>();

            // Save screen updating state
            bool screenUpdating = _excelApp.ScreenUpdating;
            // Both values are captured before being switched off so the finally block can restore
            // the user's settings even if a step throws.
            bool enableEvents = _excelApp.EnableEvents;

            try
            {
                // Kept off during the steps so the repeated sheet activation and cell writes
                // neither redraw the screen nor fire workbook event handlers for each change.
                _excelApp.ScreenUpdating = false;
                _excelApp.EnableEvents = false;

                // Replace formulas with values (must be first as other operations may trigger recalc)
                if (options.ReplaceFormulasWithValues)
                {
                    results.Add(ReplaceFormulasWithValues(targetWb));
                }

                // Check for formula errors (informational only)
                if (options.CheckForFormulaErrors)
                {
                    // Runs after the replacement, so when both options are on, converted error
                    // cells are constants and only formulas left unconverted, such as data table
                    // cells, can be found.
                    results.Add(CheckForFormulaErrors(targetWb));
                }

                // Remove range names
                if (options.RemoveRangeNames)
                {
                    // When formulas were replaced first, formulas that used these names already
                    // hold their values.
                    results.Add(RemoveRangeNames(targetWb));
                }

                // Clean cell contents
                if (options.CleanCellContents)
                {
                    results.Add(CleanCellContents(targetWb));
                }

                // Recolor cell fonts
                if (options.RecolorCellFonts)
                {
                    results.Add(RecolorCellFonts(targetWb));
                }

                // Reset print areas
                if (options.ResetPrintAreas)
                {
                    results.Add(ResetPrintAreas(targetWb));
                }

                // Hide page breaks
                if (options.HidePageBreaks)
                {
                    results.Add(HidePageBreaks(targetWb));
                }

                // Hide gridlines
                if (options.HideGridlines)
                {
                    results.Add(HideGridlines(targetWb));
                }

                // Zoom to 100%
                if (options.ZoomSheetsTo100)
                {
                    results.Add(ZoomSheetsTo100(targetWb));
                }

                // Return to A1
                if (options.ReturnSheetsToA1)
                {
                    results.Add(ReturnSheetsToA1(targetWb));
                }

                // Activate first sheet
                if (options.ActivateFirstSheet)
                {
                    // Runs after the zoom and A1 steps, which put back the previously active
                    // sheet, so the first sheet is the one left active.
                    results.Add(ActivateFirstSheet(targetWb));
                }

                // Remove hidden sheets
                if (options.RemoveHiddenSheets)
                {
                    // Runs before burying, so when both options are on, only sheets whose deletion
                    // failed remain to be buried.
                    results.Add(RemoveHiddenSheets(targetWb));
                }

                // Bury hidden sheets
                if (options.BuryHiddenSheets)
                {
                    results.Add(BuryHiddenSheets(targetWb));
                }

                // Delete hidden rows/columns
                if (options.DeleteHiddenRowsColumns)
                {
                    results.Add(DeleteHiddenRowsColumns(targetWb));
                }

                // Collapse grouped rows/columns
                if (options.CollapseGroupedRowsColumns)
                {
                    results.Add(CollapseGrouped(targetWb));
                }

                // Expand grouped rows/columns
                if (options.ExpandGroupedRowsColumns)
                {
                    // If both collapse and expand are on, this runs last and leaves the outlines
                    // expanded.
                    results.Add(ExpandGrouped(targetWb));
                }

                // Remove charts
                if (options.RemoveCharts)
                {
                    results.Add(RemoveCharts(targetWb));
                }

                // Remove watches
                if (options.RemoveWatches)
                {
                    results.Add(RemoveWatches(targetWb));
                }

                // Remove ink
                if (options.RemoveInk)
                {
                    results.Add(RemoveInk(targetWb));
                }

                // Remove comments and notes
                if (options.RemoveCommentsAndNotes)
                {
                    results.Add(RemoveCommentsAndNotes(targetWb));
                }

                // Remove document properties
                if (options.RemoveDocumentProperties)
                {
                    results.Add(RemoveDocumentProperties(targetWb));
                }

                // Remove custom XML
                if (options.RemoveCustomXML)
                {
                    results.Add(RemoveCustomXML(targetWb));
                }

                // Break hyperlinks
                if (options.BreakHyperlinks)
                {
                    results.Add(BreakHyperlinks(targetWb));
                }

                // Save the workbook if we made a copy
                if (copyCreated)
                {
                    // Only the copy is saved and it stays open; without a copy, the changes stay
                    // unsaved in the active workbook.
                    targetWb.Save();
                }
            }
            finally
            {
                _excelApp.ScreenUpdating = screenUpdating;
                _excelApp.EnableEvents = enableEvents;
            }

            // Remove empty results
            results.RemoveAll(string.IsNullOrEmpty);

            // Example: two steps reporting give "Completed:" followed by two lines, each indented
            // and starting with a bullet.
            return results.Count > 0
                ? "Completed:\n" + string.Join("\n", results.Select(r => "  • " + r))
                : "No actions performed.";
        }

        /// <summary>
        /// Converts formula cells to their current values sheet by sheet. It skips data table
        /// cells, and counts them together with cells whose write throws.
        /// </summary>
        private string ReplaceFormulasWithValues(Workbook wb)
        {
            int count = 0;
            int tableCells = 0;

            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var usedRange = ws.UsedRange;
                    if (usedRange == null) continue;

                    Range formulaCells;
                    try
                    {
                        // SpecialCells throws when a range has no matching cells, so a sheet
                        // without formulas is skipped by the catch.
                        formulaCells = usedRange.SpecialCells(XlCellType.xlCellTypeFormulas);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (Range cell in formulaCells)
                    {
                        try
                        {
                            // Skip cells that use Excel's TABLE() function (data tables)
                            bool isDataTable = false;
                            // HasArray comes back as an object, so it is checked for a boolean
                            // true before FormulaArray is read; cells holding a TABLE( formula are
                            // left as formulas.
                            try
                            {
                                object hasArray = cell.HasArray;
                                if (hasArray is bool && (bool)hasArray)
                                {
                                    string formulaArr = cell.FormulaArray?.ToString() ?? "";
                                    if (formulaArr.IndexOf("TABLE(", StringComparison.OrdinalIgnoreCase) >= 0)
                                        isDataTable = true;
                                }
                            }
                            catch { }

                            if (isDataTable)
                            {
                                tableCells++;
                                continue;
                            }

                            // Writing the current value back over the cell replaces its formula
                            // with the last calculated result.
                            cell.Value = cell.Value;
                            count++;
                        }
                        catch
                        {
                            tableCells++; // Also count cells we can't convert as skipped
                        }
                    }
                }
                catch { }
            }

            // With no cell converted the method returns null even if cells were skipped. Example:
            // 10 converted and 2 skipped gives "Replaced 10 formulas with values (2 data table
            // cells skipped)".
            string result = count > 0 ? $"Replaced {count} formulas with values" : null;
            if (tableCells > 0 && result != null)
                result += $" ({tableCells} data table cells skipped)";
            return result;
        }

        /// <summary>
        /// Counts formula cells whose result is an error value. It always returns a message, so the
        /// check appears in the report whenever it is enabled.
        /// </summary>
        private string CheckForFormulaErrors(Workbook wb)
        {
            int errors = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    // A sheet with no error formulas makes SpecialCells throw; the catch counts it
                    // as zero.
                    var errorCells = ws.UsedRange.SpecialCells(XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlErrors);
                    foreach (Range cell in errorCells)
                    {
                        errors++;
                    }
                }
                catch { }
            }
            return errors > 0 ? $"Found {errors} formula errors" : "No formula errors found";
        }

        /// <summary>
        /// Deletes workbook-level defined names. It walks from the last index to the first, because
        /// each Delete shrinks the collection and would shift later names past a forward loop.
        /// Names whose Delete throws stay and are not counted.
        /// </summary>
        private string RemoveRangeNames(Workbook wb)
        {
            int count = 0;
            for (int i = wb.Names.Count; i >= 1; i--)
            {
                try
                {
                    wb.Names.Item((object)i).Delete();
                    count++;
                }
                catch { }
            }
            return count > 0 ? $"Removed {count} defined names" : null;
        }

        /// <summary>
        /// Trims leading and trailing whitespace from text cell values in each sheet's used range.
        /// Example: "  Total " becomes "Total" and is counted; "Total" is left alone and not
        /// counted. Numbers, dates and empty cells are not text and are skipped.
        /// </summary>
        private string CleanCellContents(Workbook wb)
        {
            int cleaned = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var usedRange = ws.UsedRange;
                    if (usedRange == null) continue;

                    foreach (Range cell in usedRange)
                    {
                        try
                        {
                            if (cell.Value is string strValue && !string.IsNullOrEmpty(strValue))
                            {
                                string cleanedValue = strValue.Trim();
                                if (cleanedValue != strValue)
                                {
                                    cell.Value = cleanedValue;
                                    cleaned++;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return cleaned > 0 ? $"Cleaned {cleaned} cells" : null;
        }

        /// <summary>
        /// Sets the font colour of each sheet's whole used range to automatic. The count tallies
        /// sheets, not cells, and only decides whether the fixed message is returned.
        /// </summary>
        private string RecolorCellFonts(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var usedRange = ws.UsedRange;
                    if (usedRange == null) continue;
                    usedRange.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    count++;
                }
                catch { }
            }
            return count > 0 ? "Recolored cell fonts to automatic" : null;
        }

        /// <summary>
        /// The count is of sheets where the assignment did not throw, whether or not they had a
        /// print area set.
        /// </summary>
        private string ResetPrintAreas(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    // Setting to empty string resets it
                    ws.PageSetup.PrintArea = "";
                    count++;
                }
                catch { }
            }
            return count > 0 ? $"Reset print areas on {count} sheets" : null;
        }

        /// <summary>
        /// Turns off the page break display on each sheet and returns its message even when every
        /// sheet failed.
        /// </summary>
        internal string HidePageBreaks(Workbook wb)
        {
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    ws.DisplayPageBreaks = false;
                }
                catch { }
            }
            return "Hidden page breaks";
        }

        /// <summary>
        /// Gridline display belongs to a window, so this walks the workbook's windows and affects
        /// the sheet each window currently shows.
        /// </summary>
        private string HideGridlines(Workbook wb)
        {
            foreach (Window win in wb.Windows)
            {
                try
                {
                    win.DisplayGridlines = false;
                }
                catch { }
            }
            return "Hidden gridlines";
        }

        /// <summary>
        /// Zoom is set through the active window, so each sheet is activated in turn before its
        /// zoom is set. The sheet that was active beforehand is then activated again.
        /// </summary>
        private string ZoomSheetsTo100(Workbook wb)
        {
            var activeSheet = _excelApp.ActiveSheet;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    ws.Activate();
                    _excelApp.ActiveWindow.Zoom = 100;
                }
                catch { }
            }
            // The cast throws when the saved active sheet is not a worksheet, such as a chart
            // sheet; the catch then leaves the last sheet active.
            try { ((Worksheet)activeSheet).Activate(); } catch { }
            return "Set all sheets to 100% zoom";
        }

        /// <summary>
        /// Scrolls each sheet to its top-left corner and selects A1. Select needs the sheet to be
        /// active, so each sheet is activated first, and the original active sheet is restored
        /// afterwards.
        /// </summary>
        private string ReturnSheetsToA1(Workbook wb)
        {
            var activeSheet = _excelApp.ActiveSheet;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    ws.Activate();
                    _excelApp.ActiveWindow.ScrollRow = 1;
                    _excelApp.ActiveWindow.ScrollColumn = 1;
                    ws.Range["A1"].Select();
                }
                catch { }
            }
            try { ((Worksheet)activeSheet).Activate(); } catch { }
            return "Returned all sheets to cell A1";
        }

        /// <summary>
        /// Worksheets[1] is the first worksheet in the Worksheets collection; if activating it
        /// throws, the step returns null and is left out of the report.
        /// </summary>
        private string ActivateFirstSheet(Workbook wb)
        {
            try
            {
                ((Worksheet)wb.Worksheets[1]).Activate();
                return "Activated first sheet";
            }
            catch { }
            return null;
        }

        private string RemoveHiddenSheets(Workbook wb)
        {
            int count = 0;
            // Alerts are turned off so sheet deletion does not stop for a confirmation prompt; the
            // finally block sets them back to true.
            _excelApp.DisplayAlerts = false;
            try
            {
                int visibleCount = 0;
                foreach (var obj in wb.Worksheets)
                {
                    if (((Worksheet)obj).Visible == XlSheetVisibility.xlSheetVisible)
                        visibleCount++;
                }

                // A workbook must keep a visible sheet, so deletion goes ahead only when at least
                // one worksheet is visible.
                if (visibleCount < 1) return null; // Can't delete all sheets

                // Runs from the last index down so deleting a sheet does not shift the sheets
                // still to be checked. Both hidden and very hidden sheets match the test.
                for (int i = wb.Worksheets.Count; i >= 1; i--)
                {
                    try
                    {
                        var ws = (Worksheet)wb.Worksheets[i];
                        if (ws.Visible != XlSheetVisibility.xlSheetVisible)
                        {
                            ws.Delete();
                            count++;
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                _excelApp.DisplayAlerts = true;
            }
            return count > 0 ? $"Removed {count} hidden sheets" : null;
        }

        /// <summary>
        /// Changes only plainly hidden sheets to very hidden, which Excel's Unhide command does not
        /// list; sheets that are already very hidden are not counted.
        /// </summary>
        private string BuryHiddenSheets(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    if (ws.Visible == XlSheetVisibility.xlSheetHidden)
                    {
                        ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
                        count++;
                    }
                }
                catch { }
            }
            return count > 0 ? $"Buried {count} hidden sheets (very hidden)" : null;
        }

        /// <summary>
        /// Deletes hidden rows and columns, but only those inside each sheet's used range. Both
        /// loops run backwards so a deletion does not shift the indexes still to be visited.
        /// </summary>
        private string DeleteHiddenRowsColumns(Workbook wb)
        {
            int rowsDeleted = 0;
            int colsDeleted = 0;

            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var usedRange = ws.UsedRange;
                    if (usedRange == null) continue;

                    // Delete hidden rows (from bottom up)
                    for (int i = usedRange.Rows.Count; i >= 1; i--)
                    {
                        try
                        {
                            if (usedRange.Rows[i].Hidden)
                            {
                                usedRange.Rows[i].Delete();
                                rowsDeleted++;
                            }
                        }
                        catch { }
                    }

                    // Delete hidden columns (from right to left)
                    for (int i = usedRange.Columns.Count; i >= 1; i--)
                    {
                        try
                        {
                            if (usedRange.Columns[i].Hidden)
                            {
                                usedRange.Columns[i].Delete();
                                colsDeleted++;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return (rowsDeleted + colsDeleted) > 0
                ? $"Deleted {rowsDeleted} hidden rows and {colsDeleted} hidden columns"
                : null;
        }

        private string CollapseGrouped(Workbook wb)
        {
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    // Level 1 for both rows and columns shows only the outermost outline level.
                    ws.Outline.ShowLevels(1, 1);
                }
                catch { }
            }
            return "Collapsed all grouped rows/columns";
        }

        private string ExpandGrouped(Workbook wb)
        {
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    // Excel outlines have at most eight levels, so level 8 shows every grouped row
                    // and column.
                    ws.Outline.ShowLevels(8, 8);
                }
                catch { }
            }
            return "Expanded all grouped rows/columns";
        }

        /// <summary>
        /// Deletes embedded chart objects on worksheets. The count is read before Delete, so it
        /// counts charts present, not confirmed deletions.
        /// </summary>
        private string RemoveCharts(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var charts = ws.ChartObjects() as ChartObjects;
                    if (charts != null)
                    {
                        count += charts.Count;
                        charts.Delete();
                    }
                }
                catch { }
            }
            return count > 0 ? $"Removed {count} charts" : null;
        }

        /// <summary>
        /// Watches belong to the Application, so this clears every watch in Excel's Watches
        /// collection. It repeatedly deletes the first entry until the collection is empty, and
        /// reports the count read before the loop.
        /// </summary>
        private string RemoveWatches(Workbook wb)
        {
            // Watch windows are an application-level feature
            try
            {
                int count = _excelApp.Watches.Count;
                while (_excelApp.Watches.Count > 0)
                {
                    _excelApp.Watches[1].Delete();
                }
                return count > 0 ? $"Removed {count} watch expressions" : null;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Deletes shapes whose type is ink or ink comment from each sheet's Shapes collection.
        /// Failures are skipped per shape.
        /// </summary>
        private string RemoveInk(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    foreach (Shape shape in ws.Shapes)
                    {
                        try
                        {
                            if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoInk ||
                                shape.Type == Microsoft.Office.Core.MsoShapeType.msoInkComment)
                            {
                                shape.Delete();
                                count++;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return count > 0 ? $"Removed {count} ink annotations" : null;
        }

        /// <summary>
        /// Deletes each entry in every sheet's Comments collection and counts only those whose
        /// Delete did not throw.
        /// </summary>
        private string RemoveCommentsAndNotes(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    foreach (Comment comment in ws.Comments)
                    {
                        try
                        {
                            comment.Delete();
                            count++;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return count > 0 ? $"Removed {count} comments/notes" : null;
        }

        private string RemoveDocumentProperties(Workbook wb)
        {
            try
            {
                // The property collections are used through dynamic, so names and members are
                // resolved at run time and a missing property throws into the catch.
                dynamic props = wb.BuiltinDocumentProperties;
                int cleared = 0;

                // Clear the most common built-in properties that contain personal info
                string[] propsToClear = { "Author", "Last Author", "Manager", "Company" };
                foreach (var propName in propsToClear)
                {
                    try
                    {
                        var prop = props[propName];
                        // Only properties that hold text are cleared and counted. Example: Author
                        // and Company set while the other two are empty gives cleared = 2.
                        if (prop.Value != null && prop.Value.ToString() != "")
                        {
                            prop.Value = "";
                            cleared++;
                        }
                    }
                    catch { }
                }

                // Clear custom document properties
                dynamic customProps = wb.CustomDocumentProperties;
                int customCount = 0;
                try
                {
                    customCount = customProps.Count;

                    // Custom properties are deleted from the last index down so each deletion does
                    // not shift the ones still to be deleted.
                    for (int i = customCount; i >= 1; i--)
                    {
                        try
                        {
                            customProps[i].Delete();
                        }
                        catch { }
                    }
                }
                catch { }

                // customCount is the number read before deletion, including any whose Delete
                // threw. Example: 2 built-in and 3 custom gives "Cleared 2 built-in and 3 custom
                // properties".
                return $"Cleared {cleared} built-in and {customCount} custom properties";
            }
            catch { }
            return null;
        }

        private string RemoveCustomXML(Workbook wb)
        {
            try
            {
                int count = wb.CustomXMLParts.Count;

                // Delete from index 4 onwards (first 3 are required parts)
                for (int i = count; i >= 4; i--)
                {
                    try
                    {
                        wb.CustomXMLParts[i].Delete();
                    }
                    catch { }
                }

                // The reported number comes from arithmetic, not from successful deletes. Example:
                // 5 parts gives indexes 5 and 4 deleted and "Removed 2"; 3 or fewer parts gives 0
                // and null.
                int deleted = count - Math.Min(count, 3);
                return deleted > 0 ? $"Removed {deleted} custom XML parts" : null;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Deletes each sheet's hyperlinks collection. The count is read before Delete, so it
        /// counts links present, not confirmed removals.
        /// </summary>
        private string BreakHyperlinks(Workbook wb)
        {
            int count = 0;
            foreach (Worksheet ws in wb.Worksheets)
            {
                try
                {
                    var hyperlinks = ws.Hyperlinks;
                    count += hyperlinks.Count;
                    hyperlinks.Delete();
                }
                catch { }
            }
            return count > 0 ? $"Removed {count} hyperlinks" : null;
        }
    }
}
