/*
 * Refreshes a linked slide shape from its Excel source workbook. RefreshSingleShape reads the
 * shape's tags once. It attaches to a running Excel or starts a hidden one, locates the workbook
 * through ResolveSourceWorkbook, and turns off screen updating and events while
 * RefreshShapeFromWorkbook does the work. That method copies the source content to the clipboard,
 * deletes the old shape, pastes a replacement at the old position and size, and writes the updated
 * tag set onto the new shape. Cleanup closes only the workbook and Excel instance this call opened
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.PowerPoint.Models;
using Velrinex.Core.Utilities;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {
        /// <summary>
        /// Throws ApplicationException when the tags hold neither a link definition nor a page
        /// reference, and FileNotFoundException when no workbook can be resolved. Copy and paste
        /// failures come up from RefreshShapeFromWorkbook.
        /// </summary>
        private void RefreshSingleShape(Slide slide, Shape shape)
        {
            // This dictionary is passed down and mutated by RefreshShapeFromWorkbook, which adds
            // FT_LastRefresh and rewrites FT_SourcePath and FT_SourceFileName before copying the
            // entries to the new shape.
            Dictionary<string, string> tags = ReadAllTags(shape);

            // PAGE REFS — detect before the link definition is read, so a page-ref-only
            // shape (no FT_SourceSheet/FT_SourceRange) is refreshed as a page reference
            // instead of throwing "Could not read link definition from shape tags."
            bool hasPageRef = HasPageRefTags(tags);

            LinkDefinition def = GetLinkDefinitionFromTags(tags);
            if (def == null)
            {
                if (hasPageRef)
                {
                    // The presentation comes from the slide's parent, falling back to the active
                    // presentation. If both lookups fail, null is passed on unchanged.
                    Presentation pres = null;
                    try { pres = slide.Parent as Presentation; } catch { }
                    if (pres == null)
                    {
                        try { pres = Globals.ThisAddIn.Application.ActivePresentation; } catch { }
                    }
                    RefreshPageReferences(pres, shape);
                    return;
                }
                throw new ApplicationException("Could not read link definition from shape tags.");
            }

            // Resolve the source workbook. When FT_SourceFileName is empty, fall back to
            // the file name of the link definition's source path.
            string hintedFileName;
            // A missing key or an empty value both trigger the fallback. For example, a SourcePath
            // of C:\Reports\Q1.xlsx gives the hint Q1.xlsx. If Path.GetFileName throws, the hint
            // becomes null.
            if (!tags.TryGetValue("FT_SourceFileName", out hintedFileName) || string.IsNullOrEmpty(hintedFileName))
            {
                try { hintedFileName = Path.GetFileName(def.SourcePath); } catch { hintedFileName = null; }
            }
            // createdExcel and openedWorkbook record ownership, so the outer finally quits or
            // closes only what this call started. An Excel session or workbook the user already
            // had open is left running.
            Excel.Application excelApp = null;
            Excel.Workbook workbook = null;
            bool createdExcel = false;
            bool openedWorkbook = false;
            try
            {
                // GetActiveObject throws COMException when no running instance is registered. A
                // new instance is then created from the fixed CLSID and kept hidden.
                try { excelApp = (Excel.Application)Marshal.GetActiveObject("Excel.Application"); }
                catch (COMException)
                {
                    excelApp = (Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
                    excelApp.Visible = false;
                    createdExcel = true;
                }

                // The resolver sets openedWorkbook through the out parameter. That flag is what
                // decides whether the finally block closes the workbook.
                workbook = ResolveSourceWorkbook(
                    excelApp,
                    def.SourcePath,
                    hintedFileName,
                    out openedWorkbook);
                if (workbook == null)
                    throw new FileNotFoundException($"Source file not found: {def.SourcePath}\n(Also tried filename match for '{hintedFileName}' and OneDrive/SharePoint path resolution.)");

                // These default to true, so if reading the current value fails, the finally block
                // restores true.
                bool savedScreenUpdating = true;
                bool savedEnableEvents = true;
                // Each property is guarded separately so one failing does not stop the other. With
                // events off, workbook event handlers do not run during the range Calculate and
                // Copy.
                try { savedScreenUpdating = excelApp.ScreenUpdating; excelApp.ScreenUpdating = false; } catch { }
                try { savedEnableEvents = excelApp.EnableEvents; excelApp.EnableEvents = false; } catch { }
                try
                {
                    RefreshShapeFromWorkbook(slide, shape, workbook, excelApp, tags);

                    // If this shape also had a page reference, refresh it as well.
                    // Failures here are not fatal for the link refresh.
                    if (hasPageRef)
                    {
                        Presentation pres = null;
                        try { pres = slide.Parent as Presentation; } catch { }
                        if (pres == null)
                        {
                            try { pres = Globals.ThisAddIn.Application.ActivePresentation; } catch { }
                        }
                        try { RefreshPageReferences(pres, shape); }
                        catch (Exception) { /* swallow — link refresh itself already succeeded */ }
                    }
                }
                finally
                {
                    // Settings are restored in this inner finally, before the outer finally closes
                    // the workbook or quits Excel.
                    try { excelApp.ScreenUpdating = savedScreenUpdating; } catch { }
                    try { excelApp.EnableEvents = savedEnableEvents; } catch { }
                }
            }
            finally
            {
                // Close(false) discards changes, including any recalculation done during the copy.
                // The cast to _Workbook picks the Close method rather than the interop Close
                // event.
                if (openedWorkbook && workbook != null)
                {
                    try { ((Excel._Workbook)workbook).Close(false); } catch { }
                    try { Marshal.ReleaseComObject(workbook); } catch { }
                }
                // Quit is called only on an instance this method created.
                if (createdExcel && excelApp != null)
                {
                    try { excelApp.Quit(); } catch { }
                    try { Marshal.ReleaseComObject(excelApp); } catch { }
                }
            }
        }

        /// <summary>
        /// When preReadTags is null, the tags are read from the shape. Either way the dictionary is
        /// modified and written back to the replacement shape.
        /// </summary>
        private void RefreshShapeFromWorkbook(Slide slide, Shape oldShape, Excel.Workbook workbook, Excel.Application excelApp, Dictionary<string, string> preReadTags = null)
        {
            var tags = preReadTags ?? ReadAllTags(oldShape);

            // Missing sheet or range tags become empty strings. A missing format defaults to
            // TABLE, so an untagged shape takes the native-table path or CopyRangeFromWorkbook.
            string sourceSheet = tags.ContainsKey("FT_SourceSheet") ? tags["FT_SourceSheet"] : "";
            string sourceRange = tags.ContainsKey("FT_SourceRange") ? tags["FT_SourceRange"] : "";
            string exportFormat = tags.ContainsKey("FT_ExportFormat") ? tags["FT_ExportFormat"] : "TABLE";

            // Preserve current position and size
            float left = oldShape.Left;
            // Geometry is captured here because oldShape is deleted before the paste and can no
            // longer be read afterwards.
            float top = oldShape.Top;
            float width = oldShape.Width;
            float height = oldShape.Height;
            string oldShapeName = oldShape.Name;

            // The flags match only the exact lowercase string "true"; for example, "True" counts
            // as false.
            bool isNativeChart = tags.ContainsKey("FT_NativeChart") && tags["FT_NativeChart"] == "true";
            bool isNativeTable = tags.ContainsKey("FT_NativeTable") && tags["FT_NativeTable"] == "true";

            // --- TEXT format is handled differently (no clipboard paste) ---
            if (exportFormat.Equals("TEXT", StringComparison.OrdinalIgnoreCase))
            {
                // The TEXT path returns early. It does not delete the shape, and this method
                // rewrites no tags for it.
                RefreshTextLink(oldShape, workbook, tags);
                return;
            }

            // --- Copy from Excel to Clipboard ---
            bool copySuccess = false;

            // Native chart with CHART copies the chart object, and plain CHART copies the chart.
            // Native table with TABLE uses Range.Copy. Every other format goes through
            // CopyRangeFromWorkbook.
            if (isNativeChart && exportFormat.Equals("CHART", StringComparison.OrdinalIgnoreCase))
            {
                copySuccess = CopyChartObjectFromWorkbook(workbook, sourceSheet, sourceRange);
            }
            else if (exportFormat.Equals("CHART", StringComparison.OrdinalIgnoreCase))
            {
                copySuccess = CopyChartFromWorkbook(workbook, sourceSheet, sourceRange);
            }
            else if (isNativeTable && exportFormat.Equals("TABLE", StringComparison.OrdinalIgnoreCase))
            {
                // Use native Copy (not CopyPicture) to put HTML on the clipboard,
                // then paste as PowerPoint Table. This preserves cell-level formatting.
                try
                {
                    // A sheet name that does not exist throws here. The outer catch swallows it,
                    // copySuccess stays false, and the ApplicationException below is raised.
                    Excel.Worksheet ws = workbook.Sheets[sourceSheet] as Excel.Worksheet;
                    if (ws != null)
                    {
                        Excel.Range rng = ws.Range[sourceRange];
                        // The range is recalculated so the copied values are current; a failure
                        // here is ignored.
                        try { rng.Calculate(); } catch { }
                        if (!TryClipboardCopy(() => rng.Copy(), 4))
                        {
                            copySuccess = false;
                        }
                        else
                        {
                            // Capture Excel column widths (in points) and hand them to the
                            // clipboard HTML normalizer before pasting.
                            try
                            {
                                // Widths go into a zero-based array from the one-based Columns
                                // index, and a column whose width cannot be read gets 0. For
                                // example, a three-column range yields colPts[0..2].
                                int cols = rng.Columns.Count;
                                double[] colPts = new double[cols];
                                for (int i = 1; i <= cols; i++)
                                {
                                    try
                                    {
                                        Excel.Range colRng = (Excel.Range)rng.Columns[i];
                                        colPts[i - 1] = Convert.ToDouble(colRng.Width);
                                    }
                                    catch { colPts[i - 1] = 0; }
                                }
                                // The normalizer receives the column widths after the copy and
                                // before the paste. If it throws, the paste still goes ahead.
                                Velrinex.Core.Utilities.ClipboardHtmlNormalizer.NormalizeClipboardHtmlForPpt(colPts);
                            }
                            catch (Exception) { /* keep paste; drop hint */ }
                            copySuccess = true;
                        }
                    }
                }
                catch (Exception) { }
            }
            else
            {
                copySuccess = CopyRangeFromWorkbook(workbook, sourceSheet, sourceRange);
            }

            // This check runs before the old shape is deleted, so a copy failure leaves the slide
            // unchanged.
            if (!copySuccess)
                throw new ApplicationException($"Could not copy source content from '{sourceSheet}'!{sourceRange}");

            // --- Delete old shape and paste new content ---
            oldShape.Delete();

            // From here on the original shape is gone, so a paste failure leaves the slide without
            // the linked shape and the exception below is thrown.
            ShapeRange newSr = null;
            const int maxPasteAttempts = 3;
            // There are up to three attempts with a 50 ms pause between them, and the loop stops
            // as soon as newSr is set. Within each attempt, the paste formats are tried in order.
            for (int attempt = 0; attempt < maxPasteAttempts && newSr == null; attempt++)
            {
                if (attempt > 0) System.Threading.Thread.Sleep(50);
                try
                {
                    // For a native chart, a plain Paste is tried first, then an enhanced metafile,
                    // then a bitmap.
                    if (isNativeChart)
                    {
                        try { newSr = slide.Shapes.Paste(); }
                        catch
                        {
                            try { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteEnhancedMetafile, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); }
                            catch { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteBitmap, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); }
                        }
                    }
                    else if (isNativeTable)
                    {
                        // Try HTML paste first (Excel tables), then RTF, then a plain paste.
                        try { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteHTML, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); }
                        catch
                        {
                            try { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteRTF, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); }
                            catch
                            {
                                try { newSr = slide.Shapes.Paste(); }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // Image or Chart: default to EMF first — preserves text, fonts, and data labels.
                        try { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteEnhancedMetafile, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); }
                        catch { try { newSr = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteBitmap, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse); } catch { newSr = slide.Shapes.Paste(); } }
                    }
                }
                catch (Exception)
                {
                    // Any exception escaping the inner fallbacks resets newSr, so the next attempt
                    // starts again.
                    newSr = null;
                }
            }

            // An empty ShapeRange counts as a failure, the same as null.
            if (newSr == null || newSr.Count == 0)
                throw new ApplicationException("Failed to paste refreshed content onto the slide.");

            // ShapeRange is one-based, and only its first shape is used.
            Shape newShape = newSr[1];

            // Set exact position/size from original
            newShape.Left = left;
            newShape.Top = top;
            newShape.Width = width;
            newShape.Height = height;
            // Width and Height are set a second time after the aspect lock is released. With the
            // lock on, setting one dimension rescales the other, so the first pair may not both
            // stick.
            try { newShape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse; } catch { }
            newShape.Width = width;
            newShape.Height = height;

            // For native tables, strip PowerPoint's default table banding so cell formatting from
            // Excel renders accurately (PowerPoint's built-in style would otherwise override bolding
            // on specific rows/columns).
            if (isNativeTable)
            {
                bool hasTable = false;
                // Reading HasTable is guarded, and a paste that produced a picture or text box
                // skips the table restyling.
                try { hasTable = newShape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue; } catch { }
                if (hasTable)
                {
                    // Turn off every table-style banding / first-last emphasis. Any one of these
                    // can override cell-level font.bold from the pasted content depending on the
                    // active PowerPoint table style.
                    try { newShape.Table.FirstRow = false; } catch { }
                    try { newShape.Table.FirstCol = false; } catch { }
                    try { newShape.Table.LastRow = false; } catch { }
                    try { newShape.Table.LastCol = false; } catch { }
                    try { newShape.Table.HorizBanding = false; } catch { }
                    try { newShape.Table.VertBanding = false; } catch { }
                }
                // Hide the shape's own outline around the whole table.
                try { newShape.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse; } catch { }
                // The outline is also given zero weight and full transparency, alongside Visible
                // set to false.
                try { newShape.Line.Weight = 0F; } catch { }
                try { newShape.Line.Transparency = 1.0F; } catch { }
            }

            // Update FT_LastRefresh tag on the new shape
            tags["FT_LastRefresh"] = DateTime.UtcNow.ToString("O");
            // Persist the resolved source path and file name on the new shape.
            string bestPath = GetBestLocalPath(workbook, tags.ContainsKey("FT_SourcePath") ? tags["FT_SourcePath"] : "");
            // FT_LastRefresh was just stored as a UTC round-trip timestamp. GetBestLocalPath's
            // result replaces the stored path, so the next refresh starts from it.
            tags["FT_SourcePath"] = bestPath;
            // If the file name cannot be taken from the path, the workbook's own Name is used
            // instead.
            try { tags["FT_SourceFileName"] = Path.GetFileName(bestPath); }
            catch { tags["FT_SourceFileName"] = workbook.Name; }
            // Every tag except those starting with FT_HL_ (matched case-insensitively) goes onto
            // the new shape, so FT_HL_ tags are not carried over. A failed Tags.Add skips only
            // that one entry.
            foreach (var kvp in tags)
            {
                if (!kvp.Key.StartsWith("FT_HL_", StringComparison.OrdinalIgnoreCase))
                {
                    try { newShape.Tags.Add(kvp.Key, kvp.Value); } catch { }
                }
            }
        }
    }
}
