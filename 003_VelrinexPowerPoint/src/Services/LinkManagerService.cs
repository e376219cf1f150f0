/*
 * Refreshes, highlights and edits Excel links that are stored as FT_ tags on PowerPoint shapes.
 * RefreshAllLinks first scans top-level slide shapes for link tags. It then groups the shapes that
 * have a link id by source workbook, so Excel is attached to or started and the workbook opened
 * once per group, and passes each shape to RefreshShapeFromWorkbook. After that it updates page
 * references and reports counts in a message box, or failures collected through BuildFailure in a
 * RefreshErrorsDialog. Highlighting and clearing share the _highlightsActive flag and a set of
 * FT_HL_ tags: HighlightLinks saves a non-table shape's line state into tags before drawing a
 * border, and ClearHighlights reads those tags back and deletes them. The other public methods
 * write, blank, rewrite or filter the link tags themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Velrinex.PowerPoint.Models;
using Velrinex.PowerPoint.Helpers;
using Velrinex.Core.Models;
using Velrinex.PowerPoint.Dialogs;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Service for managing linked objects in PowerPoint
    /// </summary>
    public partial class LinkManagerService
    {
        // Paste types for PowerPoint PasteSpecial
        private const int ppPasteEnhancedMetafile = 2;
        private const int ppPasteBitmap = 1;

        // Highlight state tracking
        private bool _highlightsActive = false;
        /// <summary>
        /// ClearHighlights deletes every top-level slide shape whose name starts with this prefix,
        /// compared ordinally (case-sensitive), so the name alone marks a shape for removal.
        /// </summary>
        private const string HighlightOverlayPrefix = "FT_HL_Overlay";

        /// <summary>
        /// Refreshes all linked objects in the presentation
        /// </summary>
        public void RefreshAllLinks(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            // Both counters are added to by the workbook phase and by the page-reference phase,
            // and together they decide between the plain summary box and the error dialog at the
            // end.
            int successCount = 0;
            int failCount = 0;
            var failures = new List<RefreshFailure>();

            // Each entry keeps the slide, the shape and the tag snapshot taken in phase 1; phase 2
            // groups from these snapshots and phase 4 walks the whole list again.
            var linkedShapes = new List<Tuple<Slide, Shape, Dictionary<string, string>>>();

            try
            {
                // PHASE 1: Bounded scan - iterate slides and top-level shapes only (NO HasTable checks)
                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes == null) continue;

                    // Only slide.Shapes is walked here, so shapes nested inside groups are not
                    // found, unlike the highlight passes which go through EnumerateShapesDeep.
                    foreach (Shape shape in slide.Shapes)
                    {
                        // A shape whose tags can't be read is dropped silently and counted neither
                        // as success nor as failure.
                        try
                        {
                            // Read all tags in single pass
                            var tags = ReadAllTagsIfAny(shape);
                            if (tags != null && HasLinkTags(tags))
                            {
                                linkedShapes.Add(Tuple.Create(slide, shape, tags));
                            }
                        }
                        catch
                        {
                            // Skip shapes that can't be read (no logging per strategy)
                        }
                    }
                }

                // If no linked shapes found, show diagnostic
                if (linkedShapes.Count == 0)
                {
                    // Diagnostic: show ALL shapes that DO have tags (even without LinkId)
                    int total = 0;
                    int withTags = 0;
                    string diagnostics = "";

                    // This second walk runs only when phase 1 found nothing; it counts every
                    // top-level shape and those carrying at least one tag of any name.
                    foreach (Slide slide in presentation.Slides)
                    {
                        if (slide?.Shapes == null) continue;
                        foreach (Shape shape in slide.Shapes)
                        {
                            total++;
                            try
                            {
                                int tagCount = shape.Tags.Count;
                                if (tagCount > 0)
                                {
                                    withTags++;
                                    // Collect first 3 tags from first tagged shape for diagnostic
                                    if (string.IsNullOrEmpty(diagnostics))
                                    {
                                        for (int i = 1; i <= System.Math.Min(tagCount, 3); i++)
                                        {
                                            diagnostics += "  " + shape.Tags.Name(i) + "=" + shape.Tags.Value(i) + "\n";
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    string msg = "No linked shapes found in this presentation.\n\n" +
                                 string.Format("Scanned {0} shapes. {1} have tags.\n", total, withTags);
                    if (!string.IsNullOrEmpty(diagnostics))
                    {
                        msg += "\nSample tags found:\n" + diagnostics + "\n";
                    }
                    msg += "\nTo create links, export content from Excel using the Velrinex ribbon (As Table or As Chart).";
                    MessageBox.Show(msg, "Velrinex - Refresh Links", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Returning here also skips phase 4, so page references are not refreshed when
                    // no linked shape was found.
                    return;
                }

                // PHASE 2: Group shapes with a link id by source workbook to minimize Excel operations
                var sourcePathToShapes = new Dictionary<string, List<Tuple<Slide, Shape, Dictionary<string, string>>>>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in linkedShapes)
                {
                    string linkId;
                    // Shapes without a non-empty FT_LinkId stay out of the workbook groups but are
                    // still visited in phase 4; BreakLink blanks FT_LinkId, so broken links drop
                    // out here.
                    if (item.Item3.TryGetValue("FT_LinkId", out linkId) && !string.IsNullOrEmpty(linkId))
                    {
                        string sourcePath;
                        // A missing or null FT_SourcePath becomes "", so all such shapes end up
                        // together in a single group.
                        if (!item.Item3.TryGetValue("FT_SourcePath", out sourcePath) || sourcePath == null)
                            sourcePath = "";

                        if (!sourcePathToShapes.ContainsKey(sourcePath))
                            sourcePathToShapes[sourcePath] = new List<Tuple<Slide, Shape, Dictionary<string, string>>>();

                        sourcePathToShapes[sourcePath].Add(item);
                    }
                }

                // PHASE 3: Single-session refresh - open Excel ONCE per workbook
                foreach (var kvp in sourcePathToShapes)
                {
                    string sourcePath = kvp.Key;
                    List<Tuple<Slide, Shape, Dictionary<string, string>>> shapesInWorkbook = kvp.Value;

                    // These are local to each group, so when no Excel is running a hidden instance
                    // is started and then quit for each workbook group in turn.
                    Excel.Application excelApp = null;
                    Excel.Workbook sourceWorkbook = null;
                    bool createdNewExcelApp = false;
                    bool openedWorkbookHere = false;

                    try
                    {
                        // Get Excel application (create if needed)
                        try
                        {
                            // GetActiveObject attaches to an Excel instance that is already
                            // running and throws COMException when there is none, which sends
                            // control to the branch that creates a hidden one.
                            excelApp = (Excel.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("Excel.Application");
                        }
                        catch (COMException)
                        {
                            excelApp = new Excel.Application();
                            excelApp.Visible = false;
                            createdNewExcelApp = true;
                        }

                        // Resolve workbook path (pass first shape's tags for context hints)
                        string sourceFileName = null;
                        try
                        {
                            // Only the first shape's FT_SourceFileName is used for the whole
                            // group. If it is absent or empty, the file-name part of the path is
                            // used: "C:\Data\Sales.xlsx" gives "Sales.xlsx", and the empty-path
                            // group gives "".
                            if (!shapesInWorkbook[0].Item3.TryGetValue("FT_SourceFileName", out sourceFileName) || string.IsNullOrEmpty(sourceFileName))
                                sourceFileName = Path.GetFileName(sourcePath);
                        }
                        catch
                        {
                            sourceFileName = Path.GetFileName(sourcePath);
                        }
                        
                        // openedWorkbookHere reports whether ResolveSourceWorkbook opened the
                        // workbook itself; the finally below closes the workbook only in that
                        // case.
                        sourceWorkbook = ResolveSourceWorkbook(excelApp, sourcePath, sourceFileName, out openedWorkbookHere);

                        if (sourceWorkbook == null)
                        {
                            // Mark all shapes in this workbook as failed
                            foreach (var item in shapesInWorkbook)
                            {
                                failCount++;
                                failures.Add(BuildFailure(item.Item1, item.Item2, sourcePath, "Source workbook not found: " + Path.GetFileName(sourcePath), "FileNotFound", null));
                            }
                            // Because this continue sits inside the try, the outer finally still
                            // runs, so a hidden Excel created for this group is still quit.
                            continue; // Move to next workbook group
                        }

                        // Suppress Excel UI
                        bool origScreenUpdating = true;
                        bool origEnableEvents = true;
                        bool origDisplayAlerts = true;
                        bool origInteractive = true;
                        bool hasTriedInteractive = false;

                        try
                        {
                            origScreenUpdating = excelApp.ScreenUpdating;
                            excelApp.ScreenUpdating = false;
                        }
                        catch { }
                        try
                        {
                            origEnableEvents = excelApp.EnableEvents;
                            excelApp.EnableEvents = false;
                        }
                        catch { }
                        try
                        {
                            origDisplayAlerts = excelApp.DisplayAlerts;
                            excelApp.DisplayAlerts = false;
                        }
                        catch { }
                        try
                        {
                            origInteractive = excelApp.Interactive;
                            excelApp.Interactive = false;
                            // Set only after Interactive was actually changed, so the finally
                            // writes Interactive back only in that case.
                            hasTriedInteractive = true;
                        }
                        catch { }

                        try
                        {
                            // Refresh each shape in this workbook
                            foreach (var item in shapesInWorkbook)
                            {
                                // A failure here is confined to one shape; the remaining shapes in
                                // the group keep using the same open workbook.
                                try
                                {
                                    RefreshShapeFromWorkbook(item.Item1, item.Item2, sourceWorkbook, excelApp, item.Item3);
                                    successCount++;
                                }
                                catch (Exception ex)
                                {
                                    failCount++;
                                    // The exception is passed along so BuildFailure can take
                                    // sheet, cell and link index from a LinkRefreshException.
                                    failures.Add(BuildFailure(item.Item1, item.Item2, sourcePath, ex.Message, ex.GetType().Name, ex));
                                }
                            }
                        }
                        finally
                        {
                            // Restore Excel UI
                            try
                            {
                                // Restoring in a finally returns the settings even if the refresh
                                // loop exits unexpectedly, which matters most when Excel was
                                // attached rather than started here.
                                excelApp.ScreenUpdating = origScreenUpdating;
                            }
                            catch { }
                            try
                            {
                                excelApp.EnableEvents = origEnableEvents;
                            }
                            catch { }
                            try
                            {
                                excelApp.DisplayAlerts = origDisplayAlerts;
                            }
                            catch { }
                            if (hasTriedInteractive)
                            {
                                try
                                {
                                    excelApp.Interactive = origInteractive;
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Whole workbook group failed
                        failCount += shapesInWorkbook.Count;
                        // Reached when Excel can't be obtained or the workbook lookup throws. The
                        // refresh loop catches its own per-shape errors, so here every shape of
                        // the group gets the same "Workbook error" record.
                        foreach (var item in shapesInWorkbook)
                        {
                            failures.Add(BuildFailure(item.Item1, item.Item2, sourcePath, "Workbook error: " + ex.Message, ex.GetType().Name, ex));
                        }
                    }
                    finally
                    {
                        // Only close workbook if we opened it
                        if (openedWorkbookHere && sourceWorkbook != null)
                        {
                            // Close(false, ...) discards changes. A workbook that was already open
                            // before the refresh is left open.
                            try
                            {
                                ((Excel._Workbook)sourceWorkbook).Close(false, System.Type.Missing, System.Type.Missing);
                            }
                            catch { }
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceWorkbook);
                            }
                            catch { }
                        }

                        // Only quit Excel if we created a new instance
                        if (createdNewExcelApp && excelApp != null)
                        {
                            // Only an instance started in this iteration is quit and released; an
                            // Excel the user already had running keeps going.
                            try
                            {
                                excelApp.Quit();
                            }
                            catch { }
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the phases above skips phase 4 and both summary dialogs
                // and reaches the caller wrapped.
                throw new System.ApplicationException("Error refreshing all links", ex);
            }

            // PHASE 4: Process page references after Excel sessions close
            foreach (var item in linkedShapes)
            {
                // Phase 4 runs only after every Excel session from phase 3 has been closed.
                Slide slide = item.Item1;
                Shape shape = item.Item2;
                
                try
                {
                    // Re-read tags from shape to ensure we have current values
                    var tags = ReadAllTags(shape);
                    // Shapes without page-reference tags leave both counters unchanged.
                    if (!HasPageRefTags(tags))
                        continue; // Tags may have been cleared manually
                    
                    // Check if this also has link tags (success already counted in workbook loop)
                    bool hasLinkTags = tags.ContainsKey("FT_LinkId") || tags.ContainsKey("FT_TextLinkCount");
                    
                    // RefreshPageReferences receives the presentation as well as the shape.
                    RefreshPageReferences(presentation, shape);
                    
                    // If PageRef-only, count as successful refresh
                    if (!hasLinkTags)
                    {
                        // Only shapes with neither FT_LinkId nor FT_TextLinkCount add a success
                        // here. A page-reference failure is counted below for any shape, so a
                        // shape that refreshed from its workbook can add to both counters.
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    // Page-reference failures carry an empty workbook path because no workbook is
                    // involved in this phase.
                    failCount++;
                    failures.Add(BuildFailure(slide, shape, "", ex.Message, ex.GetType().Name, ex));
                }
            }

            // The extra sentence appears only when something succeeded; with 0 successes out of 2
            // shapes, only the count line is shown.
            if (failCount == 0)
            {
                MessageBox.Show(
                    $"Refreshed {successCount} of {linkedShapes.Count} linked shape(s)." +
                    (successCount > 0 ? "\n\nAll links updated successfully." : ""),
                    "Velrinex - Refresh Links",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                // Show error dialog with details
                using (var dlg = new RefreshErrorsDialog(presentation, successCount,
                    linkedShapes.Count, failures))
                {
                    // The dialog is modal, so RefreshAllLinks returns only after the user closes
                    // it.
                    dlg.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Builds a RefreshFailure object from current context
        /// </summary>
        private RefreshFailure BuildFailure(Slide slide, Shape shape, string workbookPath, string errorMessage, string exceptionType, Exception ex)
        {
            // Null arguments become empty strings so the dialog never receives null text; LinkKind
            // stays empty unless one of the branches below fills it.
            var failure = new RefreshFailure
            {
                ErrorMessage = errorMessage ?? "",
                ExceptionType = exceptionType ?? "",
                SourceWorkbook = workbookPath ?? "",
                LinkKind = ""
            };

            // Get slide info
            try
            {
                // Each COM read has its own guard, so a slide or shape that can no longer be read
                // still produces a record holding whatever could be read.
                if (slide != null)
                    failure.SlideIndex = slide.SlideIndex;
            }
            catch { }

            try
            {
                if (slide != null)
                    failure.SlideName = slide.Name ?? "";
            }
            catch { }

            // Get shape info
            try
            {
                if (shape != null)
                    failure.ShapeName = shape.Name ?? "";
            }
            catch { }

            // Get link context from exception if available
            var linkEx = ex as Velrinex.PowerPoint.Models.LinkRefreshException;
            // A LinkRefreshException carries link-level detail, and that detail wins over the
            // shape's tags; LinkKind is then fixed to "TextLink".
            if (linkEx != null)
            {
                failure.LinkIndex = linkEx.LinkIndex;
                failure.SourceSheet = linkEx.SourceSheet ?? "";
                failure.SourceCell = linkEx.SourceCell ?? "";
                failure.LinkKind = "TextLink";
            }
            else
            {
                // Try to get from shape tags as fallback
                if (shape != null)
                {
                    // Fallback: the sheet comes from FT_SourceSheet and SourceCell from
                    // FT_SourceRange, so a table link shows its whole range there rather than a
                    // single cell.
                    try
                    {
                        failure.SourceSheet = GetTagValue(shape, "FT_SourceSheet");
                    }
                    catch { }
                    
                    try
                    {
                        failure.SourceCell = GetTagValue(shape, "FT_SourceRange");
                    }
                    catch { }
                    
                    // Determine link kind from tags
                    try
                    {
                        // LinkKind takes FT_ExportFormat only when that tag is non-empty;
                        // otherwise it keeps the empty string set above.
                        string exportFormat = GetTagValue(shape, "FT_ExportFormat");
                        if (!string.IsNullOrEmpty(exportFormat))
                        {
                            failure.LinkKind = exportFormat;
                        }
                    }
                    catch { }
                }
            }

            return failure;
        }

        /// <summary>
        /// Refreshes selected linked shapes
        /// </summary>
        public void RefreshSelectedLinks(Selection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            try
            {
                // An empty selection ends here with a warning and no refresh attempt.
                if (selection.ShapeRange == null || selection.ShapeRange.Count == 0)
                {
                    MessageBox.Show("No shapes selected.", "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int successCount = 0;
                int failCount = 0;
                int linkedCount = 0;
                var failures = new List<RefreshFailure>();
                // Taken from the first linked shape that yields a parent slide; it stays null if
                // none does and is passed to the error dialog as it is.
                Presentation currentPresentation = null;

                foreach (Shape shape in selection.ShapeRange)
                {
                    // Shapes without a link are skipped entirely and do not enter linkedCount.
                    if (HasLink(shape))
                    {
                        linkedCount++;

                        // Find parent slide
                        Slide parentSlide = null;
                        try
                        {
                            // The cast gives null when the parent is not a Slide, which triggers
                            // the active-slide fallback below.
                            parentSlide = shape.Parent as Slide;
                        }
                        catch { }

                        // Fallback: use active slide
                        if (parentSlide == null)
                        {
                            Microsoft.Office.Interop.PowerPoint.Application app = Globals.ThisAddIn.Application;
                            try
                            {
                                // If the active window has no readable slide, parentSlide stays
                                // null and the shape is recorded as "ParentMissing" below.
                                parentSlide = (Slide)app.ActiveWindow.View.Slide;
                            }
                            catch { }
                        }

                        // Get presentation from slide
                        if (currentPresentation == null && parentSlide != null)
                        {
                            try
                            {
                                currentPresentation = parentSlide.Parent as Presentation;
                            }
                            catch { }
                        }

                        try
                        {
                            LinkDefinition linkDef = GetLinkDefinition(shape);
                            // A linked shape with no definition is skipped silently after being
                            // counted in linkedCount, so the summary can read, for example,
                            // "Refreshed 1 of 2" with no failure shown.
                            if (linkDef == null)
                                continue;

                            // The slide check comes after GetLinkDefinition, so only shapes with a
                            // definition are reported as missing their slide.
                            if (parentSlide == null)
                            {
                                failCount++;
                                failures.Add(BuildFailure(null, shape, "", "Could not determine parent slide.", "ParentMissing", null));
                                continue;
                            }

                            RefreshSingleShape(parentSlide, shape);
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            failCount++;
                            failures.Add(BuildFailure(parentSlide, shape, "", ex.Message, ex.GetType().Name, ex));
                        }
                    }
                }

                // Three outcomes: no linked shapes in the selection, all refreshed, or at least
                // one failure, which opens the detailed dialog.
                if (linkedCount == 0)
                {
                    MessageBox.Show(
                        "No linked shapes found in selection.\n\nSelect shapes that were exported from Excel using As Table or As Chart.",
                        "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (failCount == 0)
                {
                    MessageBox.Show(
                        $"Refreshed {successCount} of {linkedCount} linked shape(s).",
                        "Velrinex - Refresh Links", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // Show error dialog with details
                    using (var dlg = new RefreshErrorsDialog(currentPresentation, successCount, linkedCount, failures))
                    {
                        dlg.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error refreshing selected links", ex);
            }
        }

        /// <summary>
        /// Gets all links in the presentation
        /// </summary>
        public List<LinkInfo> ManageLinks(Presentation presentation)
        {
            // The listing comes straight from GetLinks; FindBrokenLinks filters this same list.
            return GetLinks(presentation);
        }

        /// <summary>
        /// Gets whether highlights are currently active
        /// </summary>
        public bool HighlightsActive
        {
            get { return _highlightsActive; }
        }

        /// <summary>
        /// Toggles link highlight on/off
        /// </summary>
        public void ToggleHighlightLinks(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            // The choice rests on the in-memory flag alone, not on what the slides currently show.
            if (_highlightsActive)
                ClearHighlights(presentation);
            else
                HighlightLinks(presentation);
        }

        /// <summary>
        /// Highlights linked shapes across the deck.
        /// For tables, adds colored overlays.
        /// For non-tables, saves original line state and applies a dashed highlight border.
        /// Adds text highlight overlays for shapes with text/pageref tags.
        /// </summary>
        public void HighlightLinks(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            try
            {
                // Unlike RefreshAllLinks, this pass uses EnumerateShapesDeep, so linked shapes
                // nested in groups are highlighted too.
                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes == null) continue;

                    foreach (Shape shape in EnumerateShapesDeep(slide.Shapes))
                    {
                        try
                        {
                            // Read ALL tags in one pass with safety guards
                            var tags = ReadAllTagsIfAny(shape);
                            // Untagged shapes and shapes without link tags are left exactly as
                            // they are.
                            if (tags == null) continue;

                            bool hasLinkTags = HasLinkTags(tags);
                            if (!hasLinkTags) continue;

                            // Check tag types
                            bool hasTextTags = HasTextLinkTags(tags);
                            bool hasPageRefTags = HasPageRefTags(tags);

                            // Check if shape is a table
                            bool isTable = false;
                            // A shape whose HasTable can't be read is treated as a non-table and
                            // gets the border treatment.
                            try { isTable = shape.HasTable == MsoTriState.msoTrue; }
                            catch { }

                            // Tables are not given a border; they get an overlay shape, which
                            // ClearHighlights later removes by its name prefix.
                            if (isTable)
                            {
                                // Tables: add colored overlay instead of modifying table borders
                                AddHighlightOverlay(slide, shape);
                            }
                            else
                            {
                                // Non-tables: save original state and apply highlight border
                                SaveOriginalLineState(shape, tags);
                                // SaveOriginalLineState must run before these writes. Its
                                // FT_HL_Saved guard keeps the first saved state when highlighting
                                // runs twice, so the 2-point dashed border is never saved as if it
                                // were the original line.
                                try { shape.Line.Visible = MsoTriState.msoTrue; } catch { }
                                try { shape.Line.ForeColor.RGB = 0xFF0000; } catch { } // Blue in BGR
                                try { shape.Line.Weight = 2; } catch { }
                                try { shape.Line.DashStyle = MsoLineDashStyle.msoLineDash; } catch { }
                            }

                            // Text highlights (independent of border/overlay path)
                            if (hasTextTags || hasPageRefTags)
                            {
                                // Text and page-reference highlights are applied whether the shape
                                // was a table or not.
                                HighlightTextLinks(shape, tags);
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore per-shape errors
                        }
                    }
                }

                // The flag is set only after every slide has been visited; per-shape errors don't
                // prevent it, but an exception from the slide walk itself leaves it unchanged.
                _highlightsActive = true;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error highlighting links", ex);
            }
        }

        /// <summary>
        /// Clears link highlights across the deck.
        /// Removes overlay shapes, restores line states, and removes text overlays.
        /// </summary>
        public void ClearHighlights(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            try
            {
                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes == null) continue;

                    // First pass: delete overlay shapes (by name prefix)
                    var overlaysToDelete = new List<Shape>();
                    // Matches are collected first and deleted afterwards, so the Shapes collection
                    // is not changed while it is being enumerated.
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            string name = shape.Name;
                            // Overlays are looked for among top-level shapes only, by an ordinal
                            // prefix match on the name.
                            if (!string.IsNullOrEmpty(name) && 
                                name.StartsWith(HighlightOverlayPrefix, System.StringComparison.Ordinal))
                            {
                                overlaysToDelete.Add(shape);
                            }
                        }
                        catch { }
                    }

                    foreach (var overlay in overlaysToDelete)
                    {
                        try { overlay.Delete(); }
                        catch { }
                    }

                    // Second pass: restore line states, clear text overlays
                    foreach (Shape shape in EnumerateShapesDeep(slide.Shapes))
                    {
                        try
                        {
                            var tags = ReadAllTagsIfAny(shape);
                            if (tags == null) continue;

                            bool hasHighlighted = tags.ContainsKey("FT_HL_Saved");
                            bool hasTextHighlighted = tags.ContainsKey("FT_HL_Text_Saved");
                            bool hasLinkTags = HasLinkTags(tags);

                            // A shape whose link tags were removed is still processed if it
                            // carries saved highlight state, so breaking a link while highlighted
                            // does not strand its border.
                            if (!hasLinkTags && !hasHighlighted && !hasTextHighlighted)
                                continue;

                            // Restore original line state (for non-tables only; tables uses overlays)
                            bool isTable = false;
                            try { isTable = shape.HasTable == MsoTriState.msoTrue; }
                            catch { }

                            // Tables are skipped because they never got a border; their overlay
                            // was already deleted in the first pass.
                            if (!isTable)
                            {
                                RestoreOriginalLineState(shape, tags);
                            }

                            // Clear text highlight overlays
                            if (hasTextHighlighted)
                            {
                                // Text overlays are cleared only for shapes marked with
                                // FT_HL_Text_Saved.
                                ClearTextHighlights(shape, tags);
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore per-shape errors
                        }
                    }
                }

                // As in HighlightLinks, the flag changes only after every slide has been
                // processed.
                _highlightsActive = false;
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error clearing highlights", ex);
            }
        }

        /// <summary>
        /// Saves the shape's original line state only if not already saved
        /// </summary>
        private void SaveOriginalLineState(Shape shape)
        {
            // This overload reads the tags itself; the two-argument overload reuses a snapshot the
            // caller already has.
            SaveOriginalLineState(shape, ReadAllTags(shape));
        }

        private void SaveOriginalLineState(Shape shape, Dictionary<string, string> tags)
        {
            try
            {
                // Only save if not already saved
                string saved;
                // A value of "1" means the original state is already stored, so a repeat highlight
                // returns here and keeps the first values.
                if (tags != null && tags.TryGetValue("FT_HL_Saved", out saved) && saved == "1")
                    return;

                // Save: Visible, ForeColor.RGB, Weight, DashStyle
                bool visible = false;
                int rgb = 0;
                float weight = 0;
                int dashStyle = 0;

                // All four reads share one try. If one fails, it and the reads after it keep their
                // defaults (false, 0, 0, 0), and those defaults are what get stored.
                try
                {
                    visible = shape.Line.Visible == MsoTriState.msoTrue;
                    rgb = shape.Line.ForeColor.RGB;
                    weight = shape.Line.Weight;
                    dashStyle = (int)shape.Line.DashStyle;
                }
                catch { }

                // Store in tags
                shape.Tags.Add("FT_HL_Saved", "1");
                shape.Tags.Add("FT_HL_Visible", visible ? "1" : "0");
                // Values are stored as text: RGB as a decimal int, weight with two decimals in the
                // current culture (0.75 becomes "0.75"), and dash as the enum's int.
                // RestoreOriginalLineState parses them back with the matching TryParse calls.
                shape.Tags.Add("FT_HL_RGB", rgb.ToString());
                shape.Tags.Add("FT_HL_Weight", weight.ToString("F2"));
                shape.Tags.Add("FT_HL_Dash", dashStyle.ToString());
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Restores the shape's original line state from tags
        /// </summary>
        private void RestoreOriginalLineState(Shape shape)
        {
            RestoreOriginalLineState(shape, ReadAllTags(shape));
        }

        private void RestoreOriginalLineState(Shape shape, Dictionary<string, string> tags)
        {
            try
            {
                // Null tags are treated as an empty set, which leads into the fallback path below.
                if (tags == null)
                    tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Check if we have saved state
                string saved;
                // Without a "1" marker there is nothing exact to restore, so only the fallback
                // below runs.
                if (!tags.TryGetValue("FT_HL_Saved", out saved) || saved != "1")
                {
                    // Fallback: best-effort restore for older highlights (before save-state added)
                    try
                    {
                        // The fallback acts only when the line is both dashed and exactly
                        // 0xFF0000; it then sets the line solid and hides it, since the true
                        // original is unknown.
                        if (shape.Line.DashStyle == MsoLineDashStyle.msoLineDash && shape.Line.ForeColor.RGB == 0xFF0000)
                        {
                            shape.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                            shape.Line.Visible = MsoTriState.msoFalse;
                        }
                    }
                    catch { }
                    return; // can't restore precisely without saved state
                }

                // Restore state
                string visibleStr;
                bool visible = tags.TryGetValue("FT_HL_Visible", out visibleStr) && visibleStr == "1";

                string dashStr;
                int dash;
                // If the stored dash style is missing or can't be parsed, the line becomes solid.
                if (tags.TryGetValue("FT_HL_Dash", out dashStr) && int.TryParse(dashStr, out dash))
                {
                    try { shape.Line.DashStyle = (MsoLineDashStyle)dash; } catch { }
                }
                else
                {
                    try { shape.Line.DashStyle = MsoLineDashStyle.msoLineSolid; } catch { }
                }

                string weightStr;
                float weight;
                // A weight or color that is missing or can't be parsed leaves the current value in
                // place.
                if (tags.TryGetValue("FT_HL_Weight", out weightStr) && float.TryParse(weightStr, out weight))
                {
                    try { shape.Line.Weight = weight; } catch { }
                }

                string rgbStr;
                int rgb;
                if (tags.TryGetValue("FT_HL_RGB", out rgbStr) && int.TryParse(rgbStr, out rgb))
                {
                    try { shape.Line.ForeColor.RGB = rgb; } catch { }
                }

                // Visible is written after the other properties, so it has the final say on
                // whether the line shows.
                try { shape.Line.Visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse; } catch { }

                // Clear transient tags
                shape.Tags.Delete("FT_HL_Saved");
                // The saved-state tags are removed after restoring, so the next highlight captures
                // fresh state instead of hitting the guard in SaveOriginalLineState.
                shape.Tags.Delete("FT_HL_Visible");
                shape.Tags.Delete("FT_HL_RGB");
                shape.Tags.Delete("FT_HL_Weight");
                shape.Tags.Delete("FT_HL_Dash");
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Imports linked content from Excel by opening a workbook.
        /// User then uses Velrinex ribbon in Excel to export as Table, Chart, or Image.
        /// </summary>
        public void ImportFromExcel()
        {
            using (var openDlg = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|All Files (*.*)|*.*",
                Title = "Select Excel Workbook"
            })
            {
                if (openDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                try
                {
                    // Open the Excel file
                    Excel.Application excelApp = new Excel.Application();
                    // A new, visible Excel instance is always created rather than attaching to a
                    // running one. On success it is left open for the user to export from, and it
                    // is not released here.
                    excelApp.Visible = true;
                    
                    try
                    {
                        excelApp.Workbooks.Open(openDlg.FileName);

                        System.Windows.Forms.MessageBox.Show(
                            "Select the data range or chart in Excel, then use the Velrinex ribbon in Excel to export (As Table, As Chart, or As Image).\n\n" +
                            "The exported content will appear on the current PowerPoint slide with link tags for future refresh.",
                            "Velrinex - Import from Excel",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        // If opening fails, the instance is quit and released before the error is
                        // wrapped with the workbook message.
                        excelApp.Quit();
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        throw new System.ApplicationException("Error opening workbook: " + ex.Message, ex);
                    }
                }
                catch (System.ApplicationException)
                {
                    // Rethrown unchanged so the "Error opening workbook" exception is not wrapped
                    // a second time below.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new System.ApplicationException("Error importing from Excel", ex);
                }
            }
        }

        /// <summary>
        /// Creates a link between a PowerPoint shape and an Excel range
        /// </summary>
        public void CreateLink(Shape shape, LinkDefinition linkDef)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            if (linkDef == null)
                throw new ArgumentNullException(nameof(linkDef));

            try
            {
                // Tags.Add replaces an existing tag's value, so calling this on an already linked
                // shape overwrites its six link tags. ExportFormat falls back to "IMAGE", and no
                // FT_SourceFileName is written, so RefreshAllLinks falls back to the path's file
                // name.
                shape.Tags.Add("FT_LinkId", linkDef.Id);
                shape.Tags.Add("FT_SourcePath", linkDef.SourcePath ?? "");
                shape.Tags.Add("FT_SourceRange", linkDef.SourceRange ?? "");
                shape.Tags.Add("FT_SourceSheet", linkDef.SourceSheet ?? "");
                shape.Tags.Add("FT_ExportFormat", linkDef.ExportFormat ?? "IMAGE");
                shape.Tags.Add("FT_LastRefresh", linkDef.LastRefresh.ToIso8601String());
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error creating link", ex);
            }
        }

        /// <summary>
        /// Breaks a link by clearing all link-related tags
        /// </summary>
        public void BreakLink(Shape shape)
        {
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));

            try
            {
                // The tags are set to empty strings rather than deleted. An empty FT_LinkId is
                // what keeps the shape out of RefreshAllLinks' workbook groups.
                string[] tagNames = { "FT_LinkId", "FT_SourcePath", "FT_SourceRange",
                                     "FT_SourceSheet", "FT_ExportFormat", "FT_LastRefresh" };
                foreach (string tagName in tagNames)
                {
                    // Per-tag failures are ignored so the remaining tags are still blanked; in
                    // practice the outer catch only wraps what escapes from this loop.
                    try
                    {
                        shape.Tags.Add(tagName, "");
                    }
                    catch
                    {
                        // Ignore per-tag errors
                    }
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error breaking link", ex);
            }
        }

        /// <summary>
        /// Finds broken links (shapes where source file/range no longer exists)
        /// </summary>
        public List<LinkInfo> FindBrokenLinks(Presentation presentation)
        {
            var brokenLinks = new List<LinkInfo>();

            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            try
            {
                // The Broken status is decided inside GetLinks; this method only filters its
                // result.
                var allLinks = ManageLinks(presentation);
                foreach (var link in allLinks)
                {
                    if (link.Status == LinkStatus.Broken)
                    {
                        brokenLinks.Add(link);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error finding broken links", ex);
            }

            return brokenLinks;
        }

        /// <summary>
        /// Updates link paths (for when files are moved)
        /// </summary>
        public void UpdateLinkPaths(string oldPath, string newPath)
        {
            if (string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath))
                throw new ArgumentException("Paths cannot be null or empty");

            try
            {
                // The presentation comes from the active PowerPoint window, not from a parameter;
                // with none open, the method returns without a message.
                Microsoft.Office.Interop.PowerPoint.Application app = Globals.ThisAddIn.Application;
                Presentation presentation = app?.ActivePresentation;

                if (presentation == null)
                    return;

                int updatedCount = 0;

                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes == null)
                        continue;

                    // Only top-level shapes are checked, so linked shapes inside groups keep their
                    // old path.
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (HasLink(shape))
                            {
                                string currentPath = GetTagValue(shape, "FT_SourcePath");
                                // The whole path must match, ignoring case; "C:\Old" does not
                                // match "C:\Old\a.xlsx", so renaming a folder requires passing
                                // each full file path.
                                if (string.Equals(currentPath, oldPath, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    shape.Tags.Add("FT_SourcePath", newPath);
                                    updatedCount++;
                                }
                            }
                        }
                        catch { }
                    }
                }

                // The count is shown even when it is 0, which tells the user that no path matched.
                MessageBox.Show(string.Format("Updated {0} link path(s).", updatedCount), "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                throw new System.ApplicationException("Error updating link paths", ex);
            }
        }
    }
}
