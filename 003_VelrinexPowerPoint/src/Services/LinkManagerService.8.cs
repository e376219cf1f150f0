/*
 * Keeps linked content in PowerPoint shapes up to date and lists it, using FT_ tags stored on each
 * shape. RefreshPageReferences rewrites page numbers inside a shape's text. It maps each stored
 * target slide ID to that slide's current index and writes the new text position back into the
 * tags. The Copy*FromWorkbook methods put an Excel range or chart on the clipboard, stepping
 * through fallback formats, and report failure as false rather than throwing. GetLinks walks every
 * slide and every shape nested in groups, reads only the FT_ tags, and passes each tagged shape to
 * BuildLinkInfos, which turns it into one or more LinkInfo rows using a single LinkScanContext for
 * the whole scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;
using Velrinex.Core.Services;
using PPShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PPShapes = Microsoft.Office.Interop.PowerPoint.Shapes;
using PPGroupShapes = Microsoft.Office.Interop.PowerPoint.GroupShapes;
using PPTags = Microsoft.Office.Interop.PowerPoint.Tags;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {

        /// <summary>
        /// Each page reference lives under FT_PAGEREF_&lt;i&gt;_ tags: target slide ID, text start,
        /// length, paragraph index and last shown value. Every reference is attempted even after
        /// one fails. Only the first failure, a deleted target or a replace error, is kept and
        /// thrown at the end as a LinkRefreshException with that reference's index.
        /// </summary>
        private void RefreshPageReferences(Microsoft.Office.Interop.PowerPoint.Presentation presentation, Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (presentation == null || shape == null) return;

            // Tags are read once into a snapshot so the loop does no per-reference tag reads. The
            // tag writes further down do not update this dictionary.
            Dictionary<string, string> allTags = ReadAllTags(shape);

            // Fast reject: check for page ref tags
            if (!HasPageRefTags(allTags)) return;

            int pageRefCount = 0;
            // A missing or non-numeric count parses to 0, so the method exits exactly as it would
            // for a shape with no references.
            int.TryParse(allTags.ContainsKey("FT_PageRefCount") ? allTags["FT_PageRefCount"] : "0", out pageRefCount);
            if (pageRefCount <= 0) return;

            // Build slide ID -> current slide index map
            Dictionary<int, int> slideIdToIndex = new Dictionary<int, int>();
            try
            {
                // SlideID stays fixed when slides are moved, while SlideIndex is the current
                // position, so this map turns a stored target into the number to show. A slide
                // whose properties throw is left out, and its references are later reported as
                // deleted.
                foreach (Microsoft.Office.Interop.PowerPoint.Slide s in presentation.Slides)
                {
                    try { slideIdToIndex[s.SlideID] = s.SlideIndex; }
                    catch { }
                }
            }
            catch { }

            // Get text range once
            dynamic textRange;
            try
            {
                // A shape without a text frame has nothing to rewrite, so the method returns
                // without raising an error.
                if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) return;
                textRange = shape.TextFrame.TextRange;
            }
            catch { return; }

            // Collect individual errors instead of aborting on first failure
            Exception firstError = null;
            int errorRef = -1;
            string currentDisplayValue = "";
            int currentStart = -1;
            int currentLength = 0;

            // Sort ranges by reverse document position (high textStart first)
            // so replacing from the end doesn't shift positions of earlier ranges.
            List<int> sortedOrder = new List<int>();
            for (int idx = 0; idx < pageRefCount; idx++) sortedOrder.Add(idx);
            // Example: references 0, 1 and 2 with TEXTSTART 5, 40 and 12 are visited in the order
            // 1, 2, 0. A missing TEXTSTART parses to 0 and so sorts last.
            sortedOrder.Sort(delegate(int a, int b)
            {
                int startA = 0, startB = 0;
                int.TryParse(GetIndexedTagValue(allTags, string.Format("FT_PAGEREF_{0}_TEXTSTART", a)), out startA);
                int.TryParse(GetIndexedTagValue(allTags, string.Format("FT_PAGEREF_{0}_TEXTSTART", b)), out startB);
                return startB.CompareTo(startA);
            });

            foreach (int i in sortedOrder)
            {
                string prefix = string.Format("FT_PAGEREF_{0}_", i);
                int targetSlideId = 0;
                int.TryParse(GetIndexedTagValue(allTags, prefix + "TARGETSLIDEID"), out targetSlideId);
                // A reference with no usable target ID is skipped silently and is not counted as
                // an error.
                if (targetSlideId == 0) { continue; }

                int textStart = 0;
                int textLength = 0;
                int paragraphIndex = -1;
                int.TryParse(GetIndexedTagValue(allTags, prefix + "TEXTSTART"), out textStart);
                int.TryParse(GetIndexedTagValue(allTags, prefix + "TEXTLENGTH"), out textLength);
                int.TryParse(GetIndexedTagValue(allTags, prefix + "PARAGRAPHINDEX"), out paragraphIndex);
                string lastDisplayValue = GetIndexedTagValue(allTags, prefix + "LASTVALUE");

                int slideIndex;
                // An ID that is not in the map leaves the existing text untouched. Only the first
                // such case becomes the error that is thrown.
                if (!slideIdToIndex.TryGetValue(targetSlideId, out slideIndex))
                {
                    // Slide was deleted — skip this reference
                    if (firstError == null)
                    {
                        firstError = new ApplicationException(string.Format(
                            "Page reference [{0}]: target slide was deleted (SlideID {1}).", i, targetSlideId));
                        errorRef = i;
                    }
                    continue;
                }

                // The shown number is the 1-based SlideIndex: a target that is now the fourth
                // slide shows "4".
                currentDisplayValue = slideIndex.ToString();

                // When the page number hasn't changed, check whether the stored
                // position still holds the current value before replacing anything.
                if (string.Equals(currentDisplayValue, lastDisplayValue, StringComparison.Ordinal) && textStart > 0 && textLength > 0)
                {
                    // Quick verification: does the stored start+length combination still match?
                    try
                    {
                        // TextRange.Characters is 1-based, which is why textStart must be
                        // positive. Example: with stored start 12, length 1 and last value "4", if
                        // the slide is still fourth and character 12 reads "4", nothing is
                        // written. A throwing lookup falls through to the replace step.
                        string expected = textRange.Characters(textStart, textLength).Text ?? "";
                        if (expected == currentDisplayValue) continue; // Position still valid
                    }
                    catch { }

                    // Position may have drifted — fall through to find-and-replace
                }

                // Replace using the stored position data
                try
                {
                    // The last shown value and the paragraph index are handed over with the stored
                    // position so the old number can be located. The returned start and length are
                    // stored so the next refresh can find the number again.
                    var replaceResult = ReplaceLinkedRange(textRange, textStart, textLength, lastDisplayValue, currentDisplayValue, paragraphIndex);
                    currentStart = replaceResult.Item1;
                    currentLength = replaceResult.Item2;

                    // Each tag is deleted and then re-added so the new value replaces the old one.
                    // Every call has its own try, so a failed tag write neither stops the others
                    // nor marks the reference as failed.
                    try { shape.Tags.Delete(string.Format("FT_PageRef_{0}_TextStart", i)); } catch { }
                    try { shape.Tags.Delete(string.Format("FT_PageRef_{0}_TextLength", i)); } catch { }
                    try { shape.Tags.Delete(string.Format("FT_PageRef_{0}_LastValue", i)); } catch { }
                    try { shape.Tags.Add(string.Format("FT_PageRef_{0}_TextStart", i), currentStart.ToString()); } catch { }
                    try { shape.Tags.Add(string.Format("FT_PageRef_{0}_TextLength", i), currentLength.ToString()); } catch { }
                    try { shape.Tags.Add(string.Format("FT_PageRef_{0}_LastValue", i), currentDisplayValue); } catch { }
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept; the loop carries on, so updates already made
                    // stay in the text even though the method throws afterwards.
                    if (firstError == null)
                    {
                        firstError = ex;
                        errorRef = i;
                    }
                }
            }

            // Surface aggregated error after all refs attempted
            if (firstError != null)
                throw new Velrinex.PowerPoint.Models.LinkRefreshException(
                    errorRef, "", string.Format("PageRef[{0}]", errorRef), firstError.Message, firstError);
        }


        // Count paragraph-starting control characters (\r or \v) in text up to upToCharIndex.
        private static int CountParagraphBreaks(string s, int upToCharIndex)
        {
            // Counts break characters before upToCharIndex, clamped to the string length. Example:
            // "a\rb\vc" with 4 gives 2. Null or empty input gives 0.
            if (string.IsNullOrEmpty(s)) return 0;
            int count = 0;
            int end = Math.Min(upToCharIndex, s.Length);
            for (int i = 0; i < end; i++)
            {
                if (s[i] == '\r' || s[i] == '\v') count++;
            }
            return count;
        }

        private static string TrimForMessage(string s)
        {
            // Example: a 50-character value becomes its first 37 characters plus an ellipsis, 38
            // in total. Values of up to 40 characters pass unchanged, and null gives "".
            if (string.IsNullOrEmpty(s)) return "";
            // Truncate long display values to keep error dialogs readable.
            if (s.Length > 40) return s.Substring(0, 37) + "…";
            return s;
        }

        // Runs a clipboard copy with automatic retry. Win32 clipboard is global
        // and PowerPoint paste frequently races with external processes.
        // Returns true if the action succeeds; false if all attempts fail.
        private static bool TryClipboardCopy(Action copy, int attempts)
        {
            // If attempts is zero or less, nothing runs and the method returns false. Exceptions
            // are swallowed, so the caller only learns success or failure.
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    copy();
                    return true;
                }
                catch (Exception)
                {
                    // The wait grows with each failure. With 4 attempts it sleeps 80, 160 and 240
                    // ms between tries and not after the last one, at most 480 ms in total.
                    if (attempt < attempts - 1) System.Threading.Thread.Sleep(80 * (attempt + 1));
                }
            }
            return false;
        }

        // Enhanced copy method with better error handling
        private bool CopyRangeFromWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName, string rangeAddress)
        {
            // Every failure, including a bad range address or an unreadable workbook, ends in
            // false; callers never get an exception from here.
            try
            {
                // Get the specified worksheet
                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                try {
                    // If the named sheet can't be fetched or isn't a Worksheet (the cast fails),
                    // the first sheet is used instead. The picture may then come from a different
                    // sheet than the one named.
                    worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[sheetName];
                } catch {
                    // Sheet not found, try first sheet as a fallback
                    try {
                        worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[1];
                    } catch {
                        return false;
                    }
                }

                // Get the range dynamically
                Microsoft.Office.Interop.Excel.Range sourceRange = worksheet.Range[rangeAddress];

                // Ensure formulas are calculated before capturing
                try { sourceRange.Calculate(); } catch { }

                // Try up to N times: tools like (PowerShell, a screenshot app, ClipboardHistory)
                // can briefly grab the clipboard and cause the first attempt to silently produce
                // a blank paste. A retry with a short sleep gets reliable data.
                if (TryClipboardCopy(() => {
                    // Preferred: screen appearance + picture format matches PowerPoint's rendering
                    sourceRange.CopyPicture(
                        Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                        Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlPicture
                    );
                }, 4))
                {
                    // Formats are tried in order and the first success ends the method, so there
                    // are at most 4 + 2 + 2 = 8 CopyPicture calls.
                    return true;
                }

                // Fallback 1: print appearance
                if (TryClipboardCopy(() => {
                    // Printer appearance is tried with 2 attempts once every screen-appearance
                    // attempt has failed.
                    sourceRange.CopyPicture(
                        Microsoft.Office.Interop.Excel.XlPictureAppearance.xlPrinter,
                        Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlPicture
                    );
                }, 2))
                {
                    return true;
                }

                // Fallback 2: bitmap format
                if (TryClipboardCopy(() => {
                    // Bitmap is the final format; a false result here means all eight attempts
                    // failed.
                    sourceRange.CopyPicture(
                        Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                        Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlBitmap
                    );
                }, 2))
                {
                    return true;
                }

                // Clipboard was unavailable or refused the copy after all retries
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
 
        /// <summary>
        /// Copies a chart as a picture. The identifier "[ChartSheet]" means the sheet named
        /// sheetName is itself a chart. Any other value names an embedded chart on a worksheet.
        /// Unlike the range copy there is no retry loop: each format is tried once.
        /// </summary>
        private bool CopyChartFromWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName, string chartIdentifier)
        {
            try
            {
                // Handle chart sheets
                if (chartIdentifier == "[ChartSheet]")
                {
                    Microsoft.Office.Interop.Excel.Chart chartSheet;
                    try {
                        chartSheet = (Microsoft.Office.Interop.Excel.Chart)workbook.Sheets[sheetName];
                    } catch {
                        return false;
                    }

                    try
                    {
                        // For a chart sheet the third argument is the size option, set here to the
                        // printed size.
                        chartSheet.CopyPicture(
                            Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                            Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlPicture,
                            Microsoft.Office.Interop.Excel.XlPictureAppearance.xlPrinter
                        );
                        return true;
                    }
                    catch
                    {
                        // Last resort - try bitmap format
                        try
                        {
                            chartSheet.CopyPicture(
                                Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                                Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlBitmap,
                                Microsoft.Office.Interop.Excel.XlPictureAppearance.xlPrinter
                            );
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                    }
                }

                // If not a chart sheet, get the worksheet
                Microsoft.Office.Interop.Excel.Worksheet worksheet;
                try {
                    worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[sheetName];
                } catch {
                    return false;
                }

                // Find the chart object
                Microsoft.Office.Interop.Excel.ChartObject chartObj = null;

                // Try to get chart by name
                try
                {
                    // If lookup by name throws, the first embedded chart is taken, so a renamed
                    // chart can be replaced without notice by another chart on the same sheet.
                    chartObj = worksheet.ChartObjects(chartIdentifier);
                }
                catch
                {
                    // Try to get the first embedded chart if name fails
                    try
                    {
                        var chartObjects = worksheet.ChartObjects();
                        if (chartObjects.Count > 0)
                        {
                            chartObj = chartObjects.Item(1);
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                // Reached when the name lookup failed and the sheet has no embedded charts.
                if (chartObj == null) return false;

                // Copy the chart object as a picture
                try
                {
                    chartObj.CopyPicture(
                        Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                        Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlPicture
                    );
                    return true;
                }
                catch
                {
                    // If that fails, try bitmap format
                    try
                    {
                        chartObj.CopyPicture(
                            Microsoft.Office.Interop.Excel.XlPictureAppearance.xlScreen,
                            Microsoft.Office.Interop.Excel.XlCopyPictureFormat.xlBitmap
                        );
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Copies the chart itself (not a picture of it); falls back to a picture copy on failure.
        private bool CopyChartObjectFromWorkbook(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName, string chartIdentifier)
        {
            // Sheet and chart are resolved the same way as in CopyChartFromWorkbook. A failed
            // lookup returns false directly. Only a failed Copy falls back to the picture method,
            // which looks the sheet and chart up again.
            try
            {
                // Handle chart sheets
                if (chartIdentifier == "[ChartSheet]")
                {
                    Microsoft.Office.Interop.Excel.Chart chartSheet;
                    try {
                        chartSheet = (Microsoft.Office.Interop.Excel.Chart)workbook.Sheets[sheetName];
                    } catch {
                        return false;
                    }

                    try
                    {
                        // For a chart sheet, the whole chart is copied through its ChartArea.
                        chartSheet.ChartArea.Copy();
                        return true;
                    }
                    catch
                    {
                        return CopyChartFromWorkbook(workbook, sheetName, chartIdentifier);
                    }
                }

                // If not a chart sheet, get the worksheet
                Microsoft.Office.Interop.Excel.Worksheet worksheet;
                try {
                    worksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[sheetName];
                } catch {
                    return false;
                }

                // Find the chart object
                Microsoft.Office.Interop.Excel.ChartObject chartObj = null;

                // Try to get chart by name
                try
                {
                    chartObj = worksheet.ChartObjects(chartIdentifier);
                }
                catch
                {
                    // Try to get the first embedded chart if name fails
                    try
                    {
                        var chartObjects = worksheet.ChartObjects();
                        if (chartObjects.Count > 0)
                        {
                            chartObj = chartObjects.Item(1);
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                if (chartObj == null) return false;

                try
                {
                    // Copy puts the embedded chart object itself on the clipboard, not a rendering
                    // of it.
                    chartObj.Copy();
                    return true;
                }
                catch
                {
                    return CopyChartFromWorkbook(workbook, sheetName, chartIdentifier);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the presentation for manager-owned links by reading known FT_ tags
        /// directly from PowerPoint.
        /// A shape can contribute more than one LinkInfo row (text links or a single link, plus page references).
        /// </summary>
        public List<Velrinex.PowerPoint.Models.LinkInfo> GetLinks(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            // A null presentation throws before scanning. Any failure while enumerating slides is
            // wrapped in an ApplicationException with the message "Error scanning links".
            if (presentation == null) throw new ArgumentNullException("presentation");

            List<Velrinex.PowerPoint.Models.LinkInfo> result = new List<Velrinex.PowerPoint.Models.LinkInfo>();
            // Every BuildLinkInfos call in this scan queries status through this one context
            // object.
            LinkScanContext context = new LinkScanContext(this);

            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in presentation.Slides)
                {
                    if (slide == null || slide.Shapes == null) continue;
                    // Rows record the slide's current position, so numbers change when slides are
                    // reordered.
                    int slideNumber = slide.SlideIndex;

                    // Groups are yielded along with their children, so tags on a shape inside a
                    // group are found too.
                    foreach (Microsoft.Office.Interop.PowerPoint.Shape topShape in EnumerateShapesDeep(slide.Shapes))
                    {
                        try
                        {
                            // Shapes with no tags or no link markers are skipped. Exceptions for a
                            // single shape are swallowed so one unreadable shape doesn't stop the
                            // scan.
                            Dictionary<string, string> tags = ReadAllTagsIfAny(topShape);
                            if (tags == null || !HasLinkTags(tags)) continue;
                            BuildLinkInfos(topShape, slideNumber, tags, context, result);
                        }
                        catch (Exception)
                        {
                            // Skip shapes whose tags can't be read
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error scanning links", ex);
            }

            return result;
        }

        /// <summary>Builds one or more LinkInfo rows from a shape's FT_ tags.</summary>
        private void BuildLinkInfos(PPShape shape, int slideNumber, Dictionary<string, string> tags,
            LinkScanContext context, List<Velrinex.PowerPoint.Models.LinkInfo> output)
        {
            // Id and name fall back to 0 and "" when the COM property throws.
            int shapeNumericId = 0;
            try { shapeNumericId = shape.Id; } catch { }
            string shapeName = "";
            try { shapeName = shape.Name ?? ""; } catch { }

            string sourcePath = GetTag(tags, "FT_SourcePath");
            DateTime lastRefreshed = DateTime.MinValue;
            try
            {
                string lr = GetTag(tags, "FT_LastRefresh");
                // DateTime.Parse uses the current culture; a value that can't be parsed leaves
                // MinValue.
                if (!string.IsNullOrEmpty(lr)) lastRefreshed = DateTime.Parse(lr);
            }
            catch { }

            int textLinkCount = 0;
            int.TryParse(GetTag(tags, "FT_TextLinkCount"), out textLinkCount);

            int pageRefCount = 0;
            int.TryParse(GetTag(tags, "FT_PageRefCount"), out pageRefCount);

            // Text-link rows (one per FT_TextLink_<i>_*)
            if (textLinkCount > 0)
            {
                string error;
                // Status is looked up once for the shape's source path and shared by all its
                // text-link rows, because they all come from that one workbook.
                LinkStatus groupStatus = context.GetStatus(sourcePath, out error);

                for (int i = 0; i < textLinkCount; i++)
                {
                    // Upper-case keys still match tags stored as FT_TextLink_0_SourceSheet,
                    // because ReadAllTagsIfAny builds the dictionary case-insensitively.
                    string pfx = "FT_TEXTLINK_" + i.ToString() + "_";
                    string sheetName = GetTag(tags, pfx + "SOURCESHEET");
                    string rangeAddr = GetTag(tags, pfx + "SOURCERANGE");
                    // An index with neither a sheet nor a range produces no row, so there can be
                    // fewer rows than FT_TextLinkCount.
                    if (string.IsNullOrEmpty(sheetName) && string.IsNullOrEmpty(rangeAddr)) continue;

                    // The row ID is the shape's link ID plus "#text" and the index: base "abc"
                    // gives "abc#text0", "abc#text1" and so on.
                    output.Add(new Velrinex.PowerPoint.Models.LinkInfo
                    {
                        LinkId = GetTag(tags, "FT_LinkId") + "#text" + i.ToString(),
                        SlideNumber = slideNumber,
                        ShapeName = shapeName,
                        ShapeId = shapeName,
                        ShapeNumericId = shapeNumericId,
                        SourceWorkbook = FileNameForDisplay(sourcePath),
                        SourceSheet = sheetName,
                        SourceRange = rangeAddr,
                        LinkType = "Text",
                        Status = groupStatus,
                        LastRefreshed = lastRefreshed,
                        ErrorMessage = error
                    });
                }

            }
            else if (tags.ContainsKey("FT_LinkId"))
            {
                // Legacy single-link shape (no text-link count, but has LinkId)
                string error;
                // Used only when the text-link count is 0 or missing. The shape then produces one
                // row whose type is derived from the shape itself.
                LinkStatus status = context.GetStatus(sourcePath, out error);

                output.Add(new Velrinex.PowerPoint.Models.LinkInfo
                {
                    LinkId = GetTag(tags, "FT_LinkId"),
                    SlideNumber = slideNumber,
                    ShapeName = shapeName,
                    ShapeId = shapeName,
                    ShapeNumericId = shapeNumericId,
                    SourceWorkbook = FileNameForDisplay(sourcePath),
                    SourceSheet = GetTag(tags, "FT_SourceSheet"),
                    SourceRange = GetTag(tags, "FT_SourceRange"),
                    LinkType = DeriveLinkType(shape, tags),
                    ExportFormat = GetTag(tags, "FT_ExportFormat"),
                    Status = status,
                    LastRefreshed = lastRefreshed,
                    ErrorMessage = error
                });
            }

            // Page ref row (one per shape, summarising its page references)
            if (pageRefCount > 0)
            {
                // One summary row per shape whatever the count. Slide 3, shape 7 gives
                // "pageref:3:7". Status is always Valid because target slides are not checked
                // here.
                output.Add(new Velrinex.PowerPoint.Models.LinkInfo
                {
                    LinkId = "pageref:" + slideNumber.ToString() + ":" + shapeNumericId.ToString(),
                    SlideNumber = slideNumber,
                    ShapeName = shapeName,
                    ShapeId = shapeName,
                    ShapeNumericId = shapeNumericId,
                    SourceWorkbook = "This presentation",
                    SourceSheet = "",
                    SourceRange = pageRefCount == 1 ? "1 page reference" : pageRefCount.ToString() + " page references",
                    LinkType = "Page ref",
                    Status = LinkStatus.Valid,
                    LastRefreshed = lastRefreshed
                });
            }
        }

        private static string DeriveLinkType(Microsoft.Office.Interop.PowerPoint.Shape shape, Dictionary<string, string> tags)
        {
            try
            {
                // Checks run in a fixed order: table, chart, picture, then the FT_ExportFormat
                // tag, then "Object". A COM property that throws just moves on to the next check.
                if (shape.HasTable == MsoTriState.msoTrue) return "Table";
            }
            catch { }
            try
            {
                if (shape.HasChart == MsoTriState.msoTrue) return "Chart";
            }
            catch { }
            try
            {
                MsoShapeType st = shape.Type;
                if (st == MsoShapeType.msoPicture || st == MsoShapeType.msoLinkedPicture) return "Picture";
            }
            catch { }

            string exportFormat = GetTag(tags, "FT_ExportFormat");
            if (!string.IsNullOrEmpty(exportFormat)) return exportFormat;
            return "Object";
        }

        private static string GetTag(Dictionary<string, string> tags, string key)
        {
            string v;
            // A missing key, a null dictionary or a null value all give "", so callers never
            // receive null.
            if (tags == null || !tags.TryGetValue(key, out v)) return "";
            return v ?? "";
        }

        private static string FileNameForDisplay(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                // GetFileName returns "" for a path ending in a separator, and then the full path
                // is shown. A path that makes it throw is also returned unchanged.
                string name = System.IO.Path.GetFileName(path);
                return string.IsNullOrEmpty(name) ? path : name;
            }
            catch { return path; }
        }

        // Yield the shape plus any shapes nested inside (recursing into groups)
        private static IEnumerable<PPShape> EnumerateShapesDeep(PPShapes shapes)
        {
            // Depth-first order: each group, then all its descendants, then the next top-level
            // shape. Enumeration is lazy, so the COM calls happen as the caller iterates.
            foreach (PPShape shape in shapes)
            {
                yield return shape;
                if (IsGroup(shape))
                {
                    foreach (PPShape child in EnumerateGroupChildren(shape))
                    {
                        yield return child;
                    }
                }
            }
        }

        private static IEnumerable<PPShape> EnumerateGroupChildren(PPShape group)
        {
            PPGroupShapes items = null;
            // If GroupItems can't be read, the group yields no children; the group itself has
            // already been yielded by the caller.
            try { items = group.GroupItems; } catch { }
            if (items == null) yield break;

            foreach (PPShape child in items)
            {
                yield return child;
                // Nested groups recurse, so shapes at any depth are reached.
                if (IsGroup(child))
                {
                    foreach (PPShape grand in EnumerateGroupChildren(child))
                    {
                        yield return grand;
                    }
                }
            }
        }

        private static bool IsGroup(PPShape shape)
        {
            // A shape whose Type throws is treated as not a group, so it is yielded without
            // descending into it.
            try { return shape.Type == MsoShapeType.msoGroup; }
            catch { return false; }
        }

        // Read all tags within one shape.Tags round-trip; only keep FT_ tags
        private Dictionary<string, string> ReadAllTagsIfAny(PPShape shape)
        {
            try
            {
                // Returns null when the shape has no tags or Tags can't be read. It returns a
                // possibly empty dictionary when tags exist but none start with FT_. Keys ignore
                // case, so lookups work whatever casing was stored.
                PPTags tags = shape.Tags;
                int cnt = tags.Count;
                if (cnt == 0) return null;

                Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Tag indexes are 1-based. Empty values are dropped, so a tag holding "" looks the
                // same as a missing one.
                for (int i = 1; i <= cnt; i++)
                {
                    try
                    {
                        string key = tags.Name(i);
                        if (key == null || !key.StartsWith("FT_", StringComparison.OrdinalIgnoreCase)) continue;
                        string val = tags.Value(i);
                        if (!string.IsNullOrEmpty(val)) result[key] = val;
                    }
                    catch { }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        private static bool HasLinkTags(Dictionary<string, string> tags)
        {
            // Any of the three top-level keys, or a per-link FT_TextLink_<i>_LinkId key, marks the
            // shape as linked. Lookups ignore case because the dictionary was built that way.
            if (tags == null || tags.Count == 0) return false;
            if (tags.ContainsKey("FT_LinkId")) return true;
            if (tags.ContainsKey("FT_TextLinkCount")) return true;
            if (tags.ContainsKey("FT_PageRefCount")) return true;
            // Look for FT_TextLink_<i>_LinkId keys
            foreach (string k in tags.Keys)
            {
                if (k.StartsWith("FT_TextLink_", StringComparison.OrdinalIgnoreCase) &&
                    k.EndsWith("_LinkId", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
