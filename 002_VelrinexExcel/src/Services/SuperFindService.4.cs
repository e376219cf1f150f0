/*
 * Searches the worksheets chosen by GetWorksheets(lookIn, allSheets) and returns FindResult
 * entries for cell comments, numeric constants or embedded charts. The cell searches walk every
 * cell of each sheet's UsedRange and add one result per match. The chart search walks each sheet's
 * ChartObjects instead. Exceptions are swallowed per cell or chart, per sheet and for the whole
 * call, so a failure skips only that item and the caller still gets whatever was collected,
 * possibly an empty list. SearchComments and SearchNotes run the same test on Range.Comment and
 * differ only in the MatchType label they write.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        /// <summary>
        /// Search for comments in worksheets
        /// </summary>
        public List<FindResult> SearchComments(string searchTerm, string lookIn, bool allSheets)
        {
            // Results are added as they are found, so a later exception still leaves the earlier
            // matches in the returned list.
            var results = new List<FindResult>();

            try
            {
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Worksheet ws in worksheets)
                {
                    try
                    {
                        var usedRange = ws.UsedRange;
                        // A sheet whose UsedRange comes back null is skipped, not treated as an
                        // error.
                        if (usedRange == null)
                            continue;

                        // Every cell in the used rectangle is visited, empty ones included, so the
                        // work grows with the sheet's used area rather than with the number of
                        // comments.
                        foreach (Range cell in usedRange.Cells)
                        {
                            try
                            {
                                // Cells without a comment give null here and add nothing.
                                var comment = cell.Comment;
                                if (comment != null)
                                {
                                    string commentText = comment.Text();
                                    // A null or empty searchTerm matches every comment; otherwise
                                    // the match is a case-insensitive substring test, so "tot"
                                    // matches a comment reading "Total Q1".
                                    if (string.IsNullOrEmpty(searchTerm) ||
                                        commentText.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // The address is built without dollar signs, such as "B3",
                                        // and the context is the comment text passed through
                                        // Truncate with a limit of 50.
                                        results.Add(new FindResult
                                        {
                                            SheetName = ws.Name,
                                            CellAddress = cell.get_Address(false, false),
                                            CellValue = cell.Value?.ToString(),
                                            MatchType = "Comment",
                                            Context = Truncate(commentText, 50)
                                        });
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Search for notes/comments (legacy notes)
        /// </summary>
        public List<FindResult> SearchNotes(string searchTerm, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();

            try
            {
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Worksheet ws in worksheets)
                {
                    try
                    {
                        var usedRange = ws.UsedRange;
                        if (usedRange == null)
                            continue;

                        foreach (Range cell in usedRange.Cells)
                        {
                            try
                            {
                                // This reads the same Comment property as SearchComments, so a
                                // cell with a comment is reported by both searches if both run.
                                var comment = cell.Comment;
                                if (comment != null)
                                {
                                    string commentText = comment.Text();
                                    if (string.IsNullOrEmpty(searchTerm) ||
                                        commentText.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // The only difference from SearchComments is this "Note"
                                        // label.
                                        results.Add(new FindResult
                                        {
                                            SheetName = ws.Name,
                                            CellAddress = cell.get_Address(false, false),
                                            CellValue = cell.Value?.ToString(),
                                            MatchType = "Note",
                                            Context = Truncate(commentText, 50)
                                        });
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Search for numeric inputs (cells with numbers, no formulas)
        /// </summary>
        public List<FindResult> SearchNumericInputs(string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();

            try
            {
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Worksheet ws in worksheets)
                {
                    try
                    {
                        var usedRange = ws.UsedRange;
                        if (usedRange == null)
                            continue;

                        foreach (Range cell in usedRange.Cells)
                        {
                            try
                            {
                                // Skip cells with formulas
                                string formula = cell.Formula as string;
                                // A formula cell reports its formula text starting with "=", while
                                // a constant reports its value as text, so this check drops every
                                // computed cell. If Formula is not a string, the as cast yields
                                // null and the cell goes on to the value check.
                                if (!string.IsNullOrEmpty(formula) && formula.StartsWith("="))
                                    continue;

                                // Check if cell has a numeric value
                                var value = cell.Value;
                                // Empty cells have a null Value and are skipped.
                                if (value == null)
                                    continue;

                                // Check if it's a number
                                if (value is double || value is int || value is decimal)
                                {
                                    // Excel hands numbers back as double, so typed numbers pass
                                    // the type test above. Dates come back as DateTime and text as
                                    // string, so they are not reported even when the text looks
                                    // like a number.
                                    results.Add(new FindResult
                                    {
                                        SheetName = ws.Name,
                                        CellAddress = cell.get_Address(false, false),
                                        CellValue = value.ToString(),
                                        MatchType = "Numeric Input",
                                        Context = value.ToString()
                                    });
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return results;
        }

        /// <summary>
        /// Search for charts in worksheets
        /// </summary>
        public List<FindResult> SearchCharts(string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();

            try
            {
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Worksheet ws in worksheets)
                {
                    try
                    {
                        // Use ChartObjects to get charts
                        var chartObjects = ((_Worksheet)ws).ChartObjects();
                        // Only charts embedded on these worksheets are listed.
                        foreach (var obj in chartObjects)
                        {
                            // The cast sits outside the per-chart try, so an exception here is
                            // caught by the sheet-level handler and ends the scan of that sheet's
                            // remaining charts.
                            var chartObj = (ChartObject)obj;
                            try
                            {
                                // An unnamed chart is reported as "Chart".
                                string chartName = chartObj.Name ?? "Chart";
                                string chartType = chartObj.Chart.ChartType.ToString();

                                // Get the top-left cell position for reference
                                string cellAddress = chartObj.TopLeftCell?.get_Address(false, false) ?? "A1";

                                // The address is the chart's top-left cell, falling back to "A1"
                                // when none is given. The context reads like "Chart 1 (xlLine)",
                                // using the enum name of the chart type.
                                results.Add(new FindResult
                                {
                                    SheetName = ws.Name,
                                    CellAddress = cellAddress,
                                    CellValue = chartName,
                                    MatchType = "Chart",
                                    Context = $"{chartName} ({chartType})"
                                });
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // One result is returned per chart found, with no search term applied.
            return results;
        }
    }
}
