using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velrinex.PowerPoint.Models;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {

        private void AddHighlightOverlay(Slide slide, Shape target)
        {
            // Grown by 2 points on every side, so the border sits just outside the target; a
            // failure anywhere leaves no overlay and no error.
            try
            {
                // Add a rectangle overlay with a visible border
                Shape overlay = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle,
                    target.Left - 2, target.Top - 2, target.Width + 4, target.Height + 4);

                // The name and the tag below mark the overlay so it can be told apart from the
                // user's own shapes. Each setting is wrapped on its own so that one failure does
                // not stop the rest.
                try { overlay.Name = "FT_HL_Overlay_" + target.Id; } catch { }

                // No fill, no shadow, dashed border
                try { overlay.Fill.Visible = MsoTriState.msoFalse; } catch { }
                try { overlay.Shadow.Visible = MsoTriState.msoFalse; } catch { }
                try
                {
                    overlay.Line.Visible = MsoTriState.msoTrue;
                    // RGB takes its value in BGR order.
                    overlay.Line.ForeColor.RGB = 0xFF0000; // Blue (BGR)
                    overlay.Line.Weight = 2.0f;
                    overlay.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                }
                catch { }

                // Mark it as a highlight overlay
                try { overlay.Tags.Add("FT_HL_OVERLAY", "1"); } catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Selects a shape by slide + shape ID. Finds the shape fresh each time.
        /// </summary>
        public void GoToShape(int slideIndex, int shapeId)
        {
            try
            {
                var app = Globals.ThisAddIn?.Application;
                if (app == null) return;

                // The slide index is 1-based, so an index out of range throws and the whole call
                // silently does nothing.
                app.ActiveWindow.View.GotoSlide(slideIndex);

                // A shape id of zero or less only moves to the slide, without selecting anything.
                if (shapeId > 0)
                {
                    var slide = app.ActivePresentation.Slides[slideIndex];
                    var shape = FindShapeById(slide, shapeId);
                    if (shape != null)
                    {
                        try { shape.Select(MsoTriState.msoTrue); } catch { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds a shape on a slide by its stable ID.
        /// </summary>
        private static Shape FindShapeById(Slide slide, int shapeId)
        {
            try
            {
                // The search goes through grouped shapes as well, so child shapes inside groups
                // can be found.
                foreach (Shape s in EnumerateShapesDeep(slide.Shapes))
                {
                    // A shape whose Id cannot be read is skipped. Null means either not found or
                    // that the enumeration failed.
                    try { if (s.Id == shapeId) return s; } catch { }
                }
            }
            catch { }
            return null;
        }

        public string RefreshLinkById(Presentation presentation, int slideIndex, int shapeId)
        {
            try
            {
                var slide = presentation.Slides[slideIndex];
                var shape = FindShapeById(slide, shapeId);
                // Null means success; any other return value is a message to show the user.
                if (shape == null)
                    return $"Shape not found on slide {slideIndex} (it may have been deleted).";

                RefreshSingleShape(slide, shape);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        public string BreakLinkById(Presentation presentation, int slideIndex, int shapeId)
        {
            try
            {
                var slide = presentation.Slides[slideIndex];
                var shape = FindShapeById(slide, shapeId);
                if (shape == null)
                    return $"Shape not found on slide {slideIndex} (it may have been deleted).";

                BreakLink(shape);
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private bool HasLink(Shape shape)
        {
            try
            {
                // Any one of these markers counts as a link. A shape with only text-link or
                // page-reference tags makes HasLink true, but GetLinkDefinition can still return
                // null for it.
                if (!string.IsNullOrEmpty(GetTagValue(shape, "FT_LinkId"))) return true;
                // Also treat text-link-only shapes (legacy or newly created) as having links
                if (!string.IsNullOrEmpty(GetTagValue(shape, "FT_TextLinkCount"))) return true;
                if (!string.IsNullOrEmpty(GetTagValue(shape, "FT_PageRefCount"))) return true;
                // Legacy text-link markers are stored as FT_TextLink_{id}_LinkId
                var count = shape.Tags.Count;
                // Tag indexes in the COM collection start at 1.
                for (int i = 1; i <= count; i++)
                {
                    var name = shape.Tags.Name(i);
                    if (!string.IsNullOrEmpty(name) && name.StartsWith("FT_TextLink_", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith("_LinkId", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private string GetTagValue(Shape shape, string tagName)
        {
            try
            {
                var count = shape.Tags.Count;
                for (int i = 1; i <= count; i++)
                {
                    // The first tag whose name matches, ignoring case, wins. A missing tag and a
                    // null value both return "", so callers cannot tell them apart.
                    if (string.Equals(shape.Tags.Name(i), tagName, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i) ?? "";
                }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Reads every non-empty FT_ tag from the shape once into a case-insensitive
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> ReadAllTags(Shape shape)
        {
            // The dictionary ignores case, so tags that differ only in case collapse into one. The
            // later tag wins.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var count = shape.Tags.Count;
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var name = shape.Tags.Name(i);
                        if (name != null && name.StartsWith("FT_", StringComparison.OrdinalIgnoreCase))
                        {
                            var val = shape.Tags.Value(i);
                            // Empty values are left out, so a present but empty tag reads the same
                            // as a missing one.
                            if (!string.IsNullOrEmpty(val)) dict[name] = val;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return dict;
        }

        private LinkDefinition GetLinkDefinition(Shape shape)
        {
            try { return GetLinkDefinitionFromTags(ReadAllTags(shape)); }
            catch { return null; }
        }

        private LinkDefinition GetLinkDefinitionFromTags(Dictionary<string, string> tags)
        {
            try
            {
                if (tags == null) return null;
                string linkId;
                // FT_LinkId is the only required tag. Every other missing field becomes "".
                if (!tags.TryGetValue("FT_LinkId", out linkId) || string.IsNullOrEmpty(linkId)) return null;

                // MinValue means the link was never refreshed or the date could not be parsed.
                // Parsing uses the current culture.
                DateTime lastRefresh = DateTime.MinValue;
                try
                {
                    string lr;
                    if (tags.TryGetValue("FT_LastRefresh", out lr) && !string.IsNullOrEmpty(lr))
                        lastRefresh = DateTime.Parse(lr);
                }
                catch { }

                string sourcePath, sourceSheet, sourceRange, exportFormat;
                tags.TryGetValue("FT_SourcePath", out sourcePath);
                tags.TryGetValue("FT_SourceSheet", out sourceSheet);
                tags.TryGetValue("FT_SourceRange", out sourceRange);
                tags.TryGetValue("FT_ExportFormat", out exportFormat);

                // IsValid is set true for any definition built from tags; it does not check that
                // the source exists.
                return new LinkDefinition
                {
                    Id = linkId, SourcePath = sourcePath ?? "", SourceSheet = sourceSheet ?? "",
                    SourceRange = sourceRange ?? "", ExportFormat = exportFormat ?? "",
                    LastRefresh = lastRefresh, IsValid = true
                };
            }
            catch { return null; }
        }

        private Microsoft.Office.Interop.Excel.Workbook FindOpenWorkbook(Microsoft.Office.Interop.Excel.Application excelApp, string fullPath)
        {
            return FindOpenWorkbook(excelApp, fullPath, null);
        }

        /// <summary>
        /// Finds an already-open Excel workbook corresponding to a link source. Matches by
        /// full path first (fast path), then by normalized filename (handles the
        /// case where the exact same book is open under a different path, e.g. a cloud URL
        /// that matches what's in the tags). Used to avoid opening a second copy of a
        /// workbook when the source is already open in Excel.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook FindOpenWorkbook(Microsoft.Office.Interop.Excel.Application excelApp, string fullPath, string fileName)
        {
            string name = fileName;
            if (string.IsNullOrEmpty(name))
            {
                try { name = Path.GetFileName(fullPath); } catch { }
            }
            try
            {
                // 1. Exact FullName match (covers matching online URLs and matching local paths)
                foreach (Microsoft.Office.Interop.Excel.Workbook wb in excelApp.Workbooks)
                {
                    // A failing FullName read on one workbook skips only that workbook, not the
                    // whole search.
                    try { if (string.Equals(wb.FullName, fullPath, StringComparison.OrdinalIgnoreCase)) return wb; }
                    catch { }
                }
                // 2. Filename-only match - resilient against the same file being reachable
                //    through a different path/account (common in M365 orgs with many
                //    personal + SharePoint OneDrive sync roots).
                string key = NormalizedFileName(!string.IsNullOrEmpty(name) ? name : fullPath);
                // When fileName is given but normalizes to empty, the key falls back to the full
                // path.
                if (string.IsNullOrEmpty(key)) key = NormalizedFileName(fullPath);
                if (!string.IsNullOrEmpty(key))
                {
                    foreach (Microsoft.Office.Interop.Excel.Workbook wb in excelApp.Workbooks)
                    {
                        try
                        {
                            string wbName = null;
                            try { wbName = wb.Name; } catch { }
                            // Both Name and FullName are compared after normalization, so a
                            // workbook matches if either reduces to the same file name. The first
                            // match in Excel's workbook order wins.
                            if (!string.IsNullOrEmpty(wbName) && string.Equals(NormalizedFileName(wbName), key, StringComparison.OrdinalIgnoreCase))
                                return wb;
                            string wbFull = null;
                            try { wbFull = wb.FullName; } catch { }
                            if (!string.IsNullOrEmpty(wbFull) && string.Equals(NormalizedFileName(wbFull), key, StringComparison.OrdinalIgnoreCase))
                                return wb;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Normalizes a path or M365 URL to the workbook filename for matching
        /// against COM workbook FullName/Name during bulk refresh. Encoded characters are
        /// decoded; the query and fragment are dropped.
        /// </summary>
        private static string NormalizedFileName(string pathOrUrl)
        {
            if (string.IsNullOrEmpty(pathOrUrl)) return "";
            string raw = pathOrUrl;
            // Only http and https URLs are parsed as a Uri; all other input is treated as a file
            // path.
            if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try { raw = new Uri(pathOrUrl).AbsolutePath; } catch { }
            }
            string name;
            try { name = Path.GetFileName(raw); } catch { name = raw; }
            if (string.IsNullOrEmpty(name)) name = raw;
            // The query and fragment are cut off before unescaping, so an encoded "?" or "#" in
            // the file name is kept. For example, "Q1%20Report.xlsx?web=1" becomes "Q1
            // Report.xlsx".
            int q = name.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) name = name.Substring(0, q);
            // A string that cannot be unescaped is left as it is instead of failing the match.
            try { name = Uri.UnescapeDataString(name); } catch { }
            return name.Trim();
        }

        /// <summary>
        /// Resolves the best Excel workbook for a link.
        ///
        /// Order of operations:
        ///   1. Reuse an already-open Excel workbook whose FullName or Name matches the
        ///      link's source. Opening the same file twice (one from OneDrive URL display,
        ///      additional copies from UNC/local paths, etc.) causes Excel 365 to return
        ///      stale or 0 cell values on subsequent reads. Reusing the open copy is
        ///      correct: users in M365 orgs often OneDrive-sync workbooks and link from
        ///      PowerPoint - the copy already open IS the authoritative data.
        ///   2. Probe the stored local path.
        ///   3. Probe OneDrive/SharePoint sync roots using the filename (cloud URLs embed
        ///      the filename at the end).
        ///   4. Fall through and let COM try to open the cloud URL directly (works when
        ///      Excel is signed in, slow otherwise).
        ///
        /// `weOpened` is set true when this call opened the workbook (via local path or
        /// cloud URL) rather than reusing one; in that case the caller closes it once the
        /// refresh work is done. When `weOpened` is false the caller must NOT close the
        /// workbook - it belongs to the user.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook ResolveSourceWorkbook(Microsoft.Office.Interop.Excel.Application excelApp, string fullPath, string fileName, out bool weOpened)
        {
            // Starts false so every path that returns null leaves the caller with nothing to
            // close.
            weOpened = false;

            // 1. Already-open copy - the key lever for M365/SharePoint setups where the
            //    same workbook is sometimes referenced by different representations
            //    (UNC path, local mount, OneDrive cloud URL) and each representation
            //    otherwise triggers a fresh Excel open with its own cache.
            var open = FindOpenWorkbook(excelApp, fullPath, fileName);
            // A reused workbook returns with weOpened still false, so the caller leaves it open.
            if (open != null) return open;

            // 2. Try the stored path first (fastest, no network) - only when not a URL
            if (File.Exists(fullPath))
            {
                try
                {
                    // Set before Open so that a successful return carries true; the catch resets
                    // it when Open throws.
                    weOpened = true;
                    return excelApp.Workbooks.Open(fullPath, UpdateLinks: false, ReadOnly: true);
                }
                catch (Exception)
                {
                    weOpened = false;
                }
            }

            // 3. Try mapping the cloud URL to a local sync path by filename
            string cloudLocalPath = ConvertCloudPathToLocal(fullPath);
            if (!string.IsNullOrEmpty(cloudLocalPath) && File.Exists(cloudLocalPath))
            {
                try
                {
                    weOpened = true;
                    return excelApp.Workbooks.Open(cloudLocalPath, UpdateLinks: false, ReadOnly: true);
                }
                catch (Exception)
                {
                    weOpened = false;
                }
            }

            // 4. Last resort: try Excel's cloud URL directly (slow, needs Excel to be signed in)
            if (!File.Exists(fullPath))
            {
                try
                {
                    weOpened = true;
                    return excelApp.Workbooks.Open(fullPath, UpdateLinks: false, ReadOnly: true);
                }
                catch (Exception)
                {
                    weOpened = false;
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a cloud URL path to a local OneDrive/SharePoint sync path.
        /// Tries multiple strategies: path suffix match under sync roots,
        /// filename match at the sync root level.
        /// </summary>
        private string ConvertCloudPathToLocal(string cloudPath)
        {
            if (string.IsNullOrEmpty(cloudPath)) return null;

            try
            {
                // If it's already a local path that exists, return it as-is
                if (!IsCloudUrl(cloudPath) && File.Exists(cloudPath)) return cloudPath;

                // Extract the filename from the URL/path
                string fileName = Path.GetFileName(cloudPath);
                if (!string.IsNullOrEmpty(fileName))
                {
                    // URL-decode the filename (spaces are encoded as %20)
                    try { fileName = Uri.UnescapeDataString(fileName); } catch { }
                }
                // A path ending in a separator has no file name and cannot be matched, so the
                // method gives up.
                if (string.IsNullOrEmpty(fileName)) return null;

                // Known OneDrive/SharePoint sync root environment variables
                var syncRoots = new List<string>();
                foreach (var envVar in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
                {
                    var envPath = Environment.GetEnvironmentVariable(envVar);
                    // Duplicate roots are skipped, and so are folders that do not exist.
                    if (!string.IsNullOrEmpty(envPath) && Directory.Exists(envPath) && !syncRoots.Contains(envPath))
                        syncRoots.Add(envPath);
                }

                // Also add OneDrive*/SharePoint* folders under the user profile
                try
                {
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    foreach (var pattern in new[] { "OneDrive*", "SharePoint*" })
                    {
                        foreach (var dir in Directory.GetDirectories(userProfile, pattern))
                            if (!syncRoots.Contains(dir)) syncRoots.Add(dir);
                    }
                }
                catch { }

                // Without any sync root there is nowhere to look, so the URL parsing is skipped.
                if (syncRoots.Count == 0) return null;

                // Extract folder names from the cloud URL path to reconstruct local relative path
                // e.g. "/personal/user_email_com/Documents/Reporting/foo.xlsx"
                // -> try "Reporting/foo.xlsx" under each sync root (skip Documents/sites prefix)
                string relativePath = null;
                if (IsCloudUrl(cloudPath))
                {
                    try
                    {
                        var uri = new Uri(cloudPath);
                        var segments = new List<string>();
                        foreach (var seg in uri.AbsolutePath.Split(new[] { '/' }))
                        {
                            if (!string.IsNullOrEmpty(seg)) segments.Add(Uri.UnescapeDataString(seg));
                        }
                        // Skip first segment(s) like "personal", "user_xxx", "sites", "SiteName"
                        // We try: skip the account/site blob (first 2 for personal and for sites)
                        if (segments.Count > 0)
                        {
                            int skipTo;
                            // With only two segments, the prefix rule is not applied and just the
                            // first segment is skipped.
                            if (string.Equals(segments[0], "personal", StringComparison.OrdinalIgnoreCase) && segments.Count > 2)
                                skipTo = 2; // skip "personal" + account name
                            else if (string.Equals(segments[0], "sites", StringComparison.OrdinalIgnoreCase) && segments.Count > 2)
                                skipTo = 2; // skip "sites" + site name
                            else
                                skipTo = 1; // skip just the first segment

                            // Also skip "Documents" / "Shared Documents" if present
                            if (skipTo < segments.Count)
                            {
                                if (string.Equals(segments[skipTo], "Documents", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(segments[skipTo], "Shared Documents", StringComparison.OrdinalIgnoreCase))
                                    skipTo++;
                            }

                            // When every segment is skipped, relativePath stays null and only the
                            // file-name-at-root strategy runs.
                            if (skipTo < segments.Count)
                                relativePath = string.Join(Path.DirectorySeparatorChar.ToString(), segments.GetRange(skipTo, segments.Count - skipTo));
                        }
                    }
                    catch { }
                }

                // Roots are tried in the order they were added, environment variables first. For
                // each root the full relative path is tried before the bare file name, so the
                // first existing match wins.
                foreach (var root in syncRoots)
                {
                    // Strategy 1: reconstructed relative path under sync root
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        string candidate = Path.Combine(root, relativePath);
                        try
                        {
                            if (File.Exists(candidate)) return candidate;
                        }
                        catch { }
                    }

                    // Strategy 2: just the filename at root level
                    string candidate2 = Path.Combine(root, fileName);
                    try
                    {
                        if (File.Exists(candidate2)) return candidate2;
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Gets the best local path for a workbook, preferring local sync paths
        /// over cloud URLs stored as FullName.
        /// </summary>
        private string GetBestLocalPath(Microsoft.Office.Interop.Excel.Workbook workbook, string originalStoredPath)
        {
            // First, if the original stored path is local and exists, use it
            if (!string.IsNullOrEmpty(originalStoredPath) && !IsCloudUrl(originalStoredPath) && File.Exists(originalStoredPath))
                return originalStoredPath;

            // This read is not guarded, so a COM failure here reaches the caller.
            string currentPath = workbook.FullName;

            // If current path isn't a cloud URL, it's already local
            if (!IsCloudUrl(currentPath)) return currentPath;

            // Try to convert the cloud URL to a local path
            string localPath = ConvertCloudPathToLocal(currentPath);
            if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath)) return localPath;

            // Last resort: if original stored path is different from current, prefer it even if cloud
            if (!string.IsNullOrEmpty(originalStoredPath) && File.Exists(originalStoredPath))
                return originalStoredPath;

            return currentPath; // give up, return the cloud URL
        }

        private bool IsCloudUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private LinkInfo ExtractLinkInfo(Shape shape, int slideNumber)
        {
            try
            {
                if (!HasLink(shape)) return null;
                var linkDef = GetLinkDefinition(shape);
                if (linkDef == null) return null;

                // A link with no stored source path is reported as Broken.
                bool fileExists = false;
                if (!string.IsNullOrEmpty(linkDef.SourcePath))
                {
                    fileExists = File.Exists(linkDef.SourcePath);
                    if (!fileExists)
                    {
                        var localPath = ConvertCloudPathToLocal(linkDef.SourcePath);
                        fileExists = !string.IsNullOrEmpty(localPath) && File.Exists(localPath);
                    }
                    // Also check if the workbook is open in Excel already
                    if (!fileExists)
                    {
                        try
                        {
                            // This throws when Excel is not running; the catch then leaves
                            // fileExists false.
                            var excelApp = (Microsoft.Office.Interop.Excel.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("Excel.Application");
                            string fileName = Path.GetFileName(linkDef.SourcePath);
                            foreach (Microsoft.Office.Interop.Excel.Workbook wb in excelApp.Workbooks)
                            {
                                // Matches on file name only, so any open workbook with the same
                                // name marks the link as working.
                                try { if (string.Equals(Path.GetFileName(wb.FullName), fileName, StringComparison.OrdinalIgnoreCase)) { fileExists = true; break; } }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }

                return new LinkInfo
                {
                    LinkId = linkDef.Id, SlideNumber = slideNumber, ShapeName = shape.Name, ShapeId = shape.Name,
                    SourceWorkbook = Path.GetFileName(linkDef.SourcePath ?? ""), SourceSheet = linkDef.SourceSheet,
                    SourceRange = linkDef.SourceRange,
                    Status = fileExists ? LinkStatus.Valid : LinkStatus.Broken,
                    LastRefreshed = linkDef.LastRefresh, ExportFormat = linkDef.ExportFormat,
                    ErrorMessage = fileExists ? "" : "Source file not found"
                };
            }
            catch { return null; }
        }

        // ── Status + scan cache (avoid repeated File.Exists on cloud URLs) ──

        /// <summary>
        /// Caches status/path resolution so GetAllLinks does not call Marshal.GetActiveObject
        /// and Workbooks enumeration once per textbox+table shape (this can hang for a long time).
        /// </summary>
        private sealed class LinkScanContext
        {
            /// <summary>
            /// Holds only the owner, to reach its instance helpers; all caches live for the
            /// lifetime of one context.
            /// </summary>
            private readonly LinkManagerService _owner;
            private HashSet<string> _openWorkbookNames;
            private readonly Dictionary<string, string> _cloudLocalByFileName =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, LinkStatus> _statusByPath =
                new Dictionary<string, LinkStatus>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, string> _errorByPath =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public LinkScanContext(LinkManagerService owner) { _owner = owner; }

            /// <summary>
            /// Always returns a status. An empty path is Broken with a fixed message and is never
            /// cached.
            /// </summary>
            public LinkStatus GetStatus(string sourcePath, out string error)
            {
                error = "";
                if (string.IsNullOrEmpty(sourcePath))
                {
                    error = "No source path stored";
                    return LinkStatus.Broken;
                }
                LinkStatus cached;
                if (_statusByPath.TryGetValue(sourcePath, out cached))
                {
                    _errorByPath.TryGetValue(sourcePath, out error);
                    error = error ?? "";
                    return cached;
                }

                LinkStatus status;
                string err = "";
                bool isCloud = _owner.IsCloudUrl(sourcePath);

                // Checked in this order so a local path that exists never touches Excel; a failed
                // local path still counts as Valid if a workbook with the same file name is open
                // or a sync copy is found. Cloud status is reported only when none of these
                // succeed, so an open or synced cloud source shows as Valid.
                if (!isCloud && SafeFileExists(sourcePath))
                    status = LinkStatus.Valid;
                else if (IsWorkbookOpen(FileNameForDisplay(sourcePath)))
                    status = LinkStatus.Valid;
                else if (!string.IsNullOrEmpty(ResolveCloudLocal(sourcePath)))
                    status = LinkStatus.Valid;
                else if (isCloud)
                {
                    status = LinkStatus.Cloud;
                    err = "Cloud source - resolved when the workbook is open or synced";
                }
                else
                {
                    status = LinkStatus.Broken;
                    err = "Source file not found";
                }

                // Both status and message are cached per exact path string, ignoring case, so each
                // distinct path is probed at most once per scan context.
                _statusByPath[sourcePath] = status;
                _errorByPath[sourcePath] = err;
                error = err;
                return status;
            }

            private static bool SafeFileExists(string path)
            {
                try { return File.Exists(path); } catch { return false; }
            }

            private bool IsWorkbookOpen(string fileName)
            {
                if (string.IsNullOrEmpty(fileName)) return false;
                // The open-workbook list is built on first use and never rebuilt, so workbooks
                // opened or closed later in the same scan are not seen. If Excel is not running,
                // the set stays empty and every lookup returns false.
                if (_openWorkbookNames == null)
                {
                    _openWorkbookNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        var excelApp = (Microsoft.Office.Interop.Excel.Application)
                            System.Runtime.InteropServices.Marshal.GetActiveObject("Excel.Application");
                        foreach (Microsoft.Office.Interop.Excel.Workbook wb in excelApp.Workbooks)
                        {
                            try
                            {
                                string wn = Path.GetFileName(wb.FullName);
                                if (!string.IsNullOrEmpty(wn)) _openWorkbookNames.Add(wn);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                return _openWorkbookNames.Contains(fileName);
            }

            private string ResolveCloudLocal(string sourcePath)
            {
                string fileName = FileNameForDisplay(sourcePath);
                if (string.IsNullOrEmpty(fileName)) return null;
                string cached;
                // The cache is keyed by file name, not full path, so two sources with the same
                // file name in different folders share the first one's resolved local path. A null
                // result is cached too, so a miss is not retried.
                if (_cloudLocalByFileName.TryGetValue(fileName, out cached))
                    return cached;
                cached = _owner.ConvertCloudPathToLocal(sourcePath);
                // A path returned by the converter is checked again and cached as null when it
                // does not exist.
                if (!string.IsNullOrEmpty(cached) && !SafeFileExists(cached))
                    cached = null;
                _cloudLocalByFileName[fileName] = cached;
                return cached;
            }
        }
    }
}
