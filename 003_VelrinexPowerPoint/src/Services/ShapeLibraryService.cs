/*
 * Keeps a library of reusable shape sets that users insert onto the active slide. Every entry
 * points at one slide in a backing deck: a built-in footnote on a defaults deck beside the
 * assembly, or user entries appended as slides of one personal deck under the application-data
 * folder, recorded by a LibraryManager in a "Personal" tier. SaveSelection copies selected shapes
 * onto a new slide there, fixes their colours, saves, exports a PNG thumbnail and registers a
 * record holding the slide number. InsertEntry opens the backing deck read-only and windowless and
 * pastes that slide's shapes. Shapes move through the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Velrinex.Core.Libraries;
using Microsoft.Office.Interop.PowerPoint;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// SlideIndex is 1-based into BackingDeckPath, and ThumbnailPath may be null when no image
    /// exists.
    /// </summary>
    public sealed class LibraryEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsBuiltIn { get; set; }
        public string BackingDeckPath { get; set; }
        public int SlideIndex { get; set; }
        public string ThumbnailPath { get; set; }
    }
    public class ShapeLibraryService
    {
        /// <summary>
        /// Id of the single built-in entry, which has no LibraryManager record behind it.
        /// </summary>
        private const string BuiltInFootnoteId = "builtin:footnote";
        /// <summary>
        /// Metadata key under which SaveSelection stores the slide number and GetEntries reads it
        /// back.
        /// </summary>
        private const string SlideIndexMetaKey = "SlideIndex";
        private const string PersonalTier = "Personal";
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        public ShapeLibraryService(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _app = app ?? throw new System.ArgumentNullException(nameof(app));
        }
        private static string LibraryRoot
        {
            // Resolves to a Velrinex\Library folder under the user's application-data folder,
            // holding Personal.pptx and the thumbs folder; recomputed on every access.
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Velrinex", "Library"); }
        }
        private static string PersonalDeckPath
        {
            get { return Path.Combine(LibraryRoot, "Personal.pptx"); }
        }
        private static string ThumbsDir
        {
            get { return Path.Combine(LibraryRoot, "thumbs"); }
        }
        private static string DefaultsDeckPath
        {
            get
            {
                // Falls back to an empty directory when the assembly location has none, which
                // leaves a relative "Templates" path resolved against the current working
                // directory.
                string asmDir = Path.GetDirectoryName(typeof(ShapeLibraryService).Assembly.Location) ?? "";
                return Path.Combine(asmDir, "Templates", "VelrinexDefaults.pptx");
            }
        }
        private static LibraryManager NewPersonalManager()
        {
            // A new manager is created for every operation, so no in-memory state is shared
            // between calls.
            return new LibraryManager(LibraryRoot, "", "");
        }

        /// <summary>
        /// The built-in entry is always first, and personal entries follow in the order
        /// GetLibraryItems returns them. Failures are swallowed at two levels: a bad item is
        /// skipped, and if loading the tier fails at all the list holds only the built-in entry.
        /// </summary>
        public System.Collections.Generic.List<LibraryEntry> GetEntries()
        {
            var entries = new System.Collections.Generic.List<LibraryEntry>();
            entries.Add(new LibraryEntry
            {
                Id = BuiltInFootnoteId,
                Name = "Footnote",
                IsBuiltIn = true,
                BackingDeckPath = DefaultsDeckPath,
                SlideIndex = 1,
                ThumbnailPath = null
            });

            try
            {
                LibraryManager mgr = NewPersonalManager();
                var items = mgr.GetLibraryItems(PersonalTier);
                foreach (LibraryItem item in items)
                {
                    try
                    {
                        int slideIndex = 1;
                        // A missing or non-numeric value leaves slide 1; metadata "4" gives 4,
                        // while "x" makes Convert throw and the index stays 1.
                        try { slideIndex = System.Convert.ToInt32(item.GetMetadata(SlideIndexMetaKey, 1)); } catch { }
                        // Blank or whitespace names display as "(unnamed)"; entries saved by
                        // SaveSelection share one BackingDeckPath and differ only in SlideIndex.
                        entries.Add(new LibraryEntry
                        {
                            Id = item.Id.ToString(),
                            Name = string.IsNullOrWhiteSpace(item.Name) ? "(unnamed)" : item.Name,
                            IsBuiltIn = false,
                            BackingDeckPath = item.FilePath,
                            SlideIndex = slideIndex,
                            ThumbnailPath = item.ThumbnailPath
                        });
                    }
                    catch (System.Exception) { }
                }
            }
            catch (System.Exception) { }

            return entries;
        }

        /// <summary>
        /// Returns silently for a null entry; every other failure is reported in a message box
        /// instead of being thrown.
        /// </summary>
        public void InsertEntry(LibraryEntry entry)
        {
            if (entry == null) return;
            if (string.IsNullOrEmpty(entry.BackingDeckPath) || !File.Exists(entry.BackingDeckPath))
            {
                MessageBox.Show(
                    "The backing file for this library item could not be found:\r\n" + entry.BackingDeckPath,
                    "Velrinex");
                return;
            }

            Slide targetSlide = null;
            Presentation sourcePresentation = null;
            Slide sourceSlide = null;
            ShapeRange sourceRange = null;
            ShapeRange pasted = null;
            try
            {
                // GetActiveSlide falls back to the last slide when the window shows none; null
                // means there is no usable presentation.
                targetSlide = GetActiveSlide(_app);
                if (targetSlide == null)
                {
                    MessageBox.Show("Open a presentation and select a slide first.", "Velrinex");
                    return;
                }

                bool hasSelection;
                float anchorLeft, anchorTop;
                // Read before the source deck is opened and the paste happens, so the anchor
                // reflects the user's selection at the moment of the call.
                hasSelection = TryGetSelectionAnchor(out anchorLeft, out anchorTop);

                // Opened read-only, untitled and without a window; the finally block closes it on
                // every path, including the early returns.
                sourcePresentation = _app.Presentations.Open(
                    entry.BackingDeckPath,
                    MsoTriState.msoTrue,   // ReadOnly
                    MsoTriState.msoTrue,   // Untitled
                    MsoTriState.msoFalse); // WithWindow

                int idx = entry.SlideIndex;
                // An out-of-range stored index falls back to slide 1; index 7 in a three-slide
                // deck inserts slide 1.
                if (idx < 1 || idx > sourcePresentation.Slides.Count) idx = 1;
                sourceSlide = sourcePresentation.Slides[idx];

                if (sourceSlide.Shapes.Count == 0)
                {
                    MessageBox.Show("This library item has no shapes to insert.", "Velrinex");
                    return;
                }

                // Range with Type.Missing takes every shape on the slide, and Copy puts them on
                // the system clipboard, replacing what the user had there.
                sourceRange = sourceSlide.Shapes.Range(System.Type.Missing);
                sourceRange.Copy();

                // Paste returns all new shapes as one range, which is then moved as a unit.
                pasted = targetSlide.Shapes.Paste();

                try
                {
                    if (hasSelection)
                    {
                        // Places the insert 12 points to the right of the current selection with
                        // tops aligned, as computed by TryGetSelectionAnchor.
                        pasted.Left = anchorLeft;
                        pasted.Top = anchorTop;
                    }
                    else
                    {
                        // 960 by 540 points are used only when the page setup below can't be read.
                        float slideW = 960f, slideH = 540f;
                        try
                        {
                            // Reads the page size of the active presentation, the same one
                            // GetActiveSlide took the target slide from.
                            PageSetup ps = _app.ActivePresentation.PageSetup;
                            slideW = ps.SlideWidth;
                            slideH = ps.SlideHeight;
                        }
                        catch { }
                        // Centres the pasted range and clamps at 0: a 200-point-wide range on a
                        // 960-point slide gets Left 380, while a 1000-point-wide one gets 0
                        // instead of -20.
                        pasted.Left = System.Math.Max(0f, (slideW - pasted.Width) / 2f);
                        pasted.Top = System.Math.Max(0f, (slideH - pasted.Height) / 2f);
                    }
                    // Any positioning or selection failure is swallowed and the shapes stay where
                    // Paste put them.
                    pasted.Select(MsoTriState.msoTrue);
                }
                catch (System.Exception) { }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error inserting library item: " + ex.Message, "Velrinex Error");
            }
            finally
            {
                // Wrappers are released in reverse order of acquisition: child objects before the
                // presentation that owns them.
                if (pasted != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pasted);
                if (sourceRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceRange);
                if (sourceSlide != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sourceSlide);
                if (sourcePresentation != null)
                {
                    // Marking the deck saved keeps Close from asking about changes before its
                    // wrapper is released.
                    try { sourcePresentation.Saved = MsoTriState.msoTrue; } catch { }
                    try { sourcePresentation.Close(); } catch { }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(sourcePresentation);
                }
                if (targetSlide != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(targetSlide);
            }
        }

        /// <summary>
        /// Returns true only after the record has been added; every failure path shows a message
        /// and returns false.
        /// </summary>
        public bool SaveSelection(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a name for the library item.", "Velrinex");
                return false;
            }

            Selection sel = null;
            ShapeRange range = null;
            Presentation personal = null;
            Slide user = null;
            ShapeRange pasted = null;
            try
            {
                // An exception from ActiveWindow is treated the same as having no shape selection.
                try { sel = _app.ActiveWindow != null ? _app.ActiveWindow.Selection : null; }
                catch { }
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    MessageBox.Show("Select one or more shapes to save first.", "Velrinex");
                    return false;
                }

                range = sel.ShapeRange;
                if (range == null || range.Count == 0)
                {
                    MessageBox.Show("Select one or more shapes to save first.", "Velrinex");
                    return false;
                }

                // Copied before the personal deck is opened or changed, so the clipboard still
                // holds the user's selection when Paste runs below.
                range.Copy();
                // CreateDirectory does nothing for existing folders, so it can run on every save.
                Directory.CreateDirectory(LibraryRoot);
                Directory.CreateDirectory(ThumbsDir);

                bool personalExisted = File.Exists(PersonalDeckPath);
                // An existing deck opens writable and windowless; otherwise a new windowless deck
                // is created and saved to PersonalDeckPath below.
                personal = personalExisted
                    ? _app.Presentations.Open(
                        PersonalDeckPath,
                        MsoTriState.msoFalse,
                        MsoTriState.msoFalse,
                        MsoTriState.msoFalse)
                    : _app.Presentations.Add(MsoTriState.msoFalse);

                // The new slide is appended, so slide numbers stored for earlier entries stay
                // valid; with 4 slides this becomes slide 5 and 5 is recorded.
                int newIndex = personal.Slides.Count + 1;
                user = personal.Slides.Add(newIndex, PpSlideLayout.ppLayoutBlank);
                pasted = user.Shapes.Paste();

                // Colour copying is best effort, and the pasted shapes are kept even if it fails.
                try { BakeResolvedColors(range, pasted); }
                catch (System.Exception) { }

                // SaveAs gives the new deck its path on first use; later calls save in place.
                if (personalExisted) personal.Save();
                else personal.SaveAs(PersonalDeckPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);

                // A GUID in "N" format (32 hex digits, no hyphens) gives each thumbnail a unique
                // file name.
                string thumbPath = Path.Combine(ThumbsDir, System.Guid.NewGuid().ToString("N") + ".png");
                bool exported = false;
                try
                {
                    if (pasted.Count == 1)
                    {
                        // A single shape is exported directly.
                        pasted[1].Export(thumbPath, PpShapeFormat.ppShapeFormatPNG, 0, 0,
                            PpExportMode.ppRelativeToSlide);
                        exported = true;
                    }
                    else
                    {
                        Shape grouped = null;
                        try
                        {
                            // Several shapes are grouped only so they export as one image, then
                            // ungrouped again; this happens after the deck was saved.
                            grouped = pasted.Group();
                            grouped.Export(thumbPath, PpShapeFormat.ppShapeFormatPNG, 0, 0,
                                PpExportMode.ppRelativeToSlide);
                            exported = true;
                            grouped.Ungroup();
                        }
                        finally
                        {
                            if (grouped != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(grouped);
                        }
                    }
                }
                catch (System.Exception) { }

                LibraryManager mgr = NewPersonalManager();
                // Without an exported image ThumbnailPath stays null, which GetEntries passes
                // through unchanged.
                LibraryItem item = new LibraryItem
                {
                    Name = name.Trim(),
                    Type = LibraryItemType.Library,
                    CreatedBy = System.Environment.UserName,
                    FilePath = PersonalDeckPath,
                    ThumbnailPath = exported ? thumbPath : null
                };
                // The stored slide number is what ties this record to its slide in the shared
                // personal deck.
                item.SetMetadata(SlideIndexMetaKey, newIndex);
                mgr.Add(PersonalTier, item);
                return true;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error saving to library: " + ex.Message, "Velrinex Error");
                return false;
            }
            finally
            {
                if (pasted != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(pasted);
                if (user != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(user);
                if (personal != null)
                {
                    // Closed without another save, since the deck was saved above.
                    try { personal.Close(); } catch { }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(personal);
                }
                if (range != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
                if (sel != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sel);
            }
        }

        /// <summary>
        /// Pairs shapes by position, 1 to the smaller count, relying on Paste keeping the source
        /// order; three source and three pasted shapes pair 1–1, 2–2, 3–3, and each pair fails on
        /// its own.
        /// </summary>
        private static void BakeResolvedColors(ShapeRange source, ShapeRange pasted)
        {
            if (source == null || pasted == null) return;
            int count = System.Math.Min(source.Count, pasted.Count);
            for (int i = 1; i <= count; i++)
            {
                try { BakeShapeColors(source[i], pasted[i]); }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Reads the colours the source reports as RGB and writes them onto the copy as explicit
        /// RGB values; fill, line and group recursion each sit in their own try so one failing
        /// doesn't stop the others.
        /// </summary>
        private static void BakeShapeColors(Shape src, Shape dst)
        {
            if (src == null || dst == null) return;
            try
            {
                // Only visible solid fills are copied; gradients, pictures and patterns are left
                // as pasted.
                if (src.Fill.Visible == MsoTriState.msoTrue &&
                    src.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                {
                    int rgb = src.Fill.ForeColor.RGB;
                    dst.Fill.Solid();
                    dst.Fill.ForeColor.RGB = rgb;
                    try { dst.Fill.Transparency = src.Fill.Transparency; } catch { }
                }
            }
            catch (System.Exception) { }

            try
            {
                // Copies only the line colour, not weight or dash style.
                if (src.Line.Visible == MsoTriState.msoTrue)
                {
                    int rgb = src.Line.ForeColor.RGB;
                    dst.Line.Visible = MsoTriState.msoTrue;
                    dst.Line.ForeColor.RGB = rgb;
                }
            }
            catch (System.Exception) { }

            try
            {
                // Recurses into groups pairwise by item position only when both shapes are groups.
                if (src.Type == Microsoft.Office.Core.MsoShapeType.msoGroup &&
                    dst.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    int n = System.Math.Min(src.GroupItems.Count, dst.GroupItems.Count);
                    for (int i = 1; i <= n; i++)
                        BakeShapeColors(src.GroupItems[i], dst.GroupItems[i]);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Removes only the thumbnail file and the library record; the slide stays in the personal
        /// deck, so other entries' slide numbers are unaffected.
        /// </summary>
        public bool DeleteEntry(System.Guid id)
        {
            try
            {
                LibraryManager mgr = NewPersonalManager();
                LibraryItem item = mgr.GetItem(id);
                if (item == null) return false;

                if (!string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    try { if (File.Exists(item.ThumbnailPath)) File.Delete(item.ThumbnailPath); }
                    catch { }
                }

                return mgr.Remove(PersonalTier, id);
            }
            catch (System.Exception) { return false; }
        }

        public bool RenameEntry(System.Guid id, string newName)
        {
            // Blank names are rejected, and the stored name is trimmed, so " Logo " becomes
            // "Logo".
            if (string.IsNullOrWhiteSpace(newName)) return false;
            try
            {
                LibraryManager mgr = NewPersonalManager();
                LibraryItem item = mgr.GetItem(id);
                if (item == null) return false;
                item.Name = newName.Trim();
                mgr.Update(PersonalTier, item);
                return true;
            }
            catch (System.Exception) { return false; }
        }
        /// <summary>
        /// Prefers the slide shown in the active window's view; if that can't be read, takes the
        /// last slide of the active presentation; returns null when there is no presentation, no
        /// slides or any other failure.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Slide GetActiveSlide(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                Presentation pres = app != null ? app.ActivePresentation : null;
                if (pres == null) return null;

                try
                {
                    DocumentWindow dw = app.ActiveWindow;
                    Microsoft.Office.Interop.PowerPoint.View view = dw != null ? dw.View : null;
                    Microsoft.Office.Interop.PowerPoint.Slide s = view != null ? view.Slide as Microsoft.Office.Interop.PowerPoint.Slide : null;
                    if (s != null) return s;
                }
                catch { }

                if (pres.Slides.Count > 0)
                {
                    return pres.Slides[pres.Slides.Count];
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// On success left is the selection's right edge plus a 12-point gap: Left 100 and Width
        /// 200 give 312, with top equal to the selection's Top. Returns false with zeros when no
        /// shapes are selected or anything throws.
        /// </summary>
        private bool TryGetSelectionAnchor(out float left, out float top)
        {
            left = 0f; top = 0f;
            try
            {
                DocumentWindow dw = _app != null ? _app.ActiveWindow : null;
                Selection sel = dw != null ? dw.Selection : null;
                if (sel != null && sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    ShapeRange range = sel.ShapeRange;
                    if (range != null && range.Count > 0)
                    {
                        left = range.Left + range.Width + 12f;
                        top = range.Top;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
