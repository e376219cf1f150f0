/*
 * Searches worksheets for cells that carry a comment and returns those whose comment passes the
 * chosen filter. SearchComments gets its sheets from GetWorksheets and collects each sheet's
 * commented cells. For each cell it reads the threaded comment first, falling back to the legacy
 * note. The text, author, reply count, resolved flag and latest activity it gathers feed a switch
 * on the operator, and each match becomes a FindResult. Errors at every level are swallowed, so
 * callers get whatever was found before a failure, possibly an empty list.
 */
using System;
using System.Collections.Generic;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// Service class that provides the advanced logic for the SuperFind feature categories.
    public partial class SuperFindService
    {
        /// Searches for all cells in the spreadsheet that contain comments/notes matching the specified criteria.
        /// This checks both classic legacy notes and modern threaded comments.
        public List<FindResult> SearchComments(CommentsSearchOperator op, string param, string lookIn, bool allSheets)
        {
            // Created outside the outer try so the method still returns a list, empty if nothing
            // was found or everything failed.
            var results = new List<FindResult>();
            
            try
            {
                // Which sheets are scanned depends on GetWorksheets, driven by lookIn and
                // allSheets.
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Excel.Worksheet ws in worksheets)
                {
                    try
                    {
                        var commentedCells = new List<Excel.Range>();

                        try
                        {
                            // SpecialCells throws when the used range has no cells of the
                            // requested type, so a sheet without comments normally lands in the
                            // catch below rather than getting an empty range.
                            var specialCells = ws.UsedRange.SpecialCells(Excel.XlCellType.xlCellTypeComments);
                            if (specialCells != null)
                            {
                                foreach (Excel.Range cmtCell in specialCells.Cells)
                                {
                                    commentedCells.Add(cmtCell);
                                }
                            }
                        }
                        catch
                        {
                            // Fallback path: each Comment's Parent is the cell it is attached to;
                            // the as-cast yields null for anything else, which the null check
                            // further down skips.
                            try
                            {
                                foreach (Excel.Comment c in ws.Comments)
                                {
                                    try
                                    {
                                        commentedCells.Add(c.Parent as Excel.Range);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }

                        // Sheets with no commented cells are skipped before any per-cell work.
                        if (commentedCells.Count == 0) continue;

                        foreach (Excel.Range cell in commentedCells)
                        {
                            if (cell == null) continue;

                            try
                            {
                                // These defaults are what a filter sees when a property cannot be
                                // read: replyCount 0 counts as ZeroReplies, resolved false counts
                                // as Unresolved, and MinValue keeps the cell out of
                                // ActivityInLastDays.
                                string commentText = null;
                                string author = null;
                                int replyCount = 0;
                                bool resolved = false;
                                DateTime latestActivity = DateTime.MinValue;
                                bool hasComment = false;

                                try
                                {
                                    // Late binding lets CommentThreaded be read through the
                                    // dynamic Range object; if the property is absent or the read
                                    // throws, the catch leaves hasComment false and the legacy
                                    // note is tried instead.
                                    dynamic tc = ((dynamic)cell).CommentThreaded;
                                    if (tc != null)
                                    {
                                        hasComment = true;
                                        commentText = (string)tc.Text();

                                        // Each property is read in its own try so one failing read
                                        // does not discard the others or the comment text already
                                        // obtained.
                                        try { author = (string)tc.Author.Name; } catch { }
                                        try { replyCount = (int)tc.Replies.Count; } catch { }
                                        try { resolved = (bool)tc.Resolved; } catch { }
                                        try { latestActivity = (DateTime)tc.Date; } catch { }

                                        if (replyCount > 0)
                                        {
                                            try
                                            {
                                                // Replies is indexed from 1. For example, a thread
                                                // dated three days ago with replies from two days
                                                // and one day ago ends with latestActivity one day
                                                // ago.
                                                for (int i = 1; i <= replyCount; i++)
                                                {
                                                    try
                                                    {
                                                        dynamic reply = tc.Replies[i];
                                                        DateTime rDate = (DateTime)reply.Date;
                                                        if (rDate > latestActivity) latestActivity = rDate;
                                                    }
                                                    catch { }
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }

                                // The legacy note is consulted only when no threaded comment was
                                // found, so a cell is never reported twice.
                                if (!hasComment)
                                {
                                    try
                                    {
                                        Excel.Comment legacy = cell.Comment;
                                        if (legacy != null)
                                        {
                                            hasComment = true;
                                            // Passing Type.Missing for every optional argument
                                            // reads the full note text without changing it.
                                            commentText = legacy.Text(Type.Missing, Type.Missing, Type.Missing);
                                            try { author = legacy.Author; } catch { }
                                            // Legacy notes have no replies or resolution state, so
                                            // they always match ZeroReplies and Unresolved and
                                            // never match Resolved or the reply-count thresholds.
                                            replyCount = 0;
                                            resolved = false;
                                        }
                                    }
                                    catch { }
                                }

                                // Cells whose comment could not be read by either route are
                                // skipped.
                                if (!hasComment) continue;

                                bool matches = false;
                                switch (op)
                                {
                                    case CommentsSearchOperator.All:
                                        matches = true;
                                        break;
                                    case CommentsSearchOperator.Unresolved:
                                        matches = !resolved;
                                        break;
                                    case CommentsSearchOperator.Resolved:
                                        matches = resolved;
                                        break;
                                    case CommentsSearchOperator.AuthoredBy:
                                        // Case-insensitive substring match: param "team" matches
                                        // author "Analyst Team". An empty or null param never
                                        // matches.
                                        matches = author != null && !string.IsNullOrEmpty(param) && 
                                                  author.IndexOf(param, StringComparison.OrdinalIgnoreCase) >= 0;
                                        break;
                                    case CommentsSearchOperator.TextContains:
                                        matches = commentText != null && !string.IsNullOrEmpty(param) && 
                                                  commentText.IndexOf(param, StringComparison.OrdinalIgnoreCase) >= 0;
                                        break;
                                    case CommentsSearchOperator.ZeroReplies:
                                        matches = replyCount == 0;
                                        break;
                                    case CommentsSearchOperator.OnePlusReplies:
                                        matches = replyCount >= 1;
                                        break;
                                    case CommentsSearchOperator.FivePlusReplies:
                                        matches = replyCount >= 5;
                                        break;
                                    case CommentsSearchOperator.ActivityInLastDays:
                                        // With param "7", a thread matches when its newest root or
                                        // reply date falls within the last 7×24 hours of local
                                        // time. A non-numeric param, or a comment with no readable
                                        // date, never matches.
                                        if (int.TryParse(param, out int days) && latestActivity > DateTime.MinValue)
                                        {
                                            matches = latestActivity >= DateTime.Now.AddDays(-days);
                                        }
                                        break;
                                    case CommentsSearchOperator.CommentOnEmptyCell:
                                        // Value is read dynamically because it may be null, text
                                        // or a number; an empty string also counts as an empty
                                        // cell.
                                        dynamic val = cell.Value;
                                        matches = val == null || string.IsNullOrEmpty(val.ToString());
                                        break;
                                }

                                // The address is relative A1 style such as "B4". Context holds the
                                // comment text cut to 50 characters by Truncate.
                                if (matches)
                                {
                                    results.Add(new FindResult
                                    {
                                        SheetName = ws.Name,
                                        CellAddress = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing),
                                        CellValue = cell.Value == null ? null : cell.Value.ToString(),
                                        MatchType = "Comment",
                                        Context = Truncate(commentText ?? "", 50)
                                    });
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // Results follow sheet order and, within a sheet, the order in which commented cells
            // were collected.
            return results;
        }
    }
}
