/*
 * Searches the active Excel workbook through COM interop and collects each hit as a FindResult
 * holding the sheet name, a relative A1 address, the kind of match and a short context string.
 * Search hands the per-sheet and named-range work to SearchWorksheet and SearchNamedRanges.
 * SearchText and SearchValues walk every cell of each sheet's UsedRange themselves, with
 * GetWorksheets choosing the sheets. Each public method builds a fresh list per call and shares
 * only the Excel Application given to the constructor. Errors are swallowed at cell, sheet and
 * call level, so callers get whatever was collected before a failure instead of an exception.
 */
using System;
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        /// <summary>
        /// Every search reads the active workbook or sheet from this instance when it runs, so
        /// results follow whatever the user has active at that moment.
        /// </summary>
        private readonly Application _excelApp;

        public SuperFindService(Application excelApp)
        {
            // A null Application is rejected here, because every search dereferences it without
            // further checks.
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
        }

        /// <summary>
        /// Searches the chosen sheets, and also named ranges when scope contains "name" or equals
        /// "all", ignoring case; for example, "Names" includes them and "Values" does not. With
        /// useRegex the term is a case-insensitive pattern, and an invalid pattern quietly falls
        /// back to a plain search instead of failing.
        /// </summary>
        public List<FindResult> Search(string searchTerm, string scope, bool useRegex = false, bool allSheets = true)
        {
            var results = new List<FindResult>();
            // A null or empty term returns an empty list without touching Excel.
            if (string.IsNullOrEmpty(searchTerm))
            {
                return results;
            }

            try
            {
                // Compile regex if needed
                Regex regex = null;
                // regex stays null unless compilation succeeds, and useRegex is cleared on
                // failure, so the helpers never receive useRegex true with a null regex.
                if (useRegex)
                {
                    try
                    {
                        regex = new Regex(searchTerm, RegexOptions.IgnoreCase);
                    }
                    catch
                    {
                        // Invalid regex, fall back to regular search
                        useRegex = false;
                    }
                }

                // Get list of worksheets to search
                if (allSheets)
                {
                    foreach (Worksheet ws in _excelApp.ActiveWorkbook.Sheets)
                    {
                        SearchWorksheet(ws, searchTerm, scope, useRegex, regex, results);
                    }
                }
                else
                {
                    // When the active sheet is not a Worksheet, such as a chart sheet, the cast
                    // gives null and no cells are searched, although named ranges still can be.
                    var activeSheet = _excelApp.ActiveSheet as Worksheet;
                    if (activeSheet != null)
                    {
                        SearchWorksheet(activeSheet, searchTerm, scope, useRegex, regex, results);
                    }
                }

                // Also search named ranges if scope includes names
                if (scope.ToLower().Contains("name") || scope.ToLower() == "all")
                {
                    // Named ranges are taken from the whole active workbook whatever allSheets
                    // says.
                    SearchNamedRanges(_excelApp.ActiveWorkbook, searchTerm, useRegex, regex, results);
                }
            }
            catch (Exception)
            {
                // Return partial results
            }

            // Any exception thrown mid-search, for example when there is no active workbook, stops
            // the search, and the results already added are returned.
            return results;
        }

        /// <summary>
        /// Tests each cell's value, formula and comment text against searchTerm, according to which
        /// TextSearchScope flags are set. A single cell can produce several results, one for each
        /// part that matches. Unlike Search, an invalid regex returns an empty list instead of
        /// falling back.
        /// </summary>
        public List<FindResult> SearchText(string searchTerm, TextSearchOperator op, bool caseSensitive, 
            TextSearchScope scope, string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();

            try
            {
                // Null is turned into an empty term, so TextMatches and the Regex constructor
                // never receive null.
                if (searchTerm == null) searchTerm = "";
                
                double searchLength = 0;
                if (IsLengthOperator(op))
                {
                    // Length operators read the term as a number, so "12" gives 12. Text that does
                    // not parse leaves searchLength at 0, so "abc" is compared as length 0.
                    double.TryParse(searchTerm, out searchLength);
                }

                Regex regex = null;
                if (op == TextSearchOperator.RegexMatch)
                {
                    try
                    {
                        // Here caseSensitive only sets the regex options; for the other operators
                        // it is passed on to TextMatches.
                        var regexOptions = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                        regex = new Regex(searchTerm, regexOptions);
                    }
                    catch
                    {
                        // An invalid pattern ends the whole call with no results, before any sheet
                        // is read.
                        return results;
                    }
                }

                foreach (Worksheet sheet in GetWorksheets(lookIn, allSheets))
                {
                    try
                    {
                        // UsedRange limits the scan to the sheet's used rectangle, so the cost
                        // grows with that area; empty cells inside it are still visited.
                        var usedRange = sheet.UsedRange;
                        if (usedRange == null) continue;

                        foreach (Microsoft.Office.Interop.Excel.Range cell in usedRange.Cells)
                        {
                            try
                            {
                                if (scope.HasFlag(TextSearchScope.Text))
                                {
                                    // Empty cells have a null Value and are skipped; numbers are
                                    // matched in their ToString form, so 3.5 is tested as "3.5" in
                                    // the current culture.
                                    var cellValue = cell.Value?.ToString();
                                    if (cellValue != null && TextMatches(cellValue, searchTerm, op, caseSensitive, regex, searchLength))
                                    {
                                        results.Add(new FindResult
                                        {
                                            SheetName = sheet.Name,
                                            CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                            CellValue = (string)cellValue,
                                            MatchType = "Value",
                                            Context = Truncate(cellValue, 50)
                                        });
                                    }
                                }

                                if (scope.HasFlag(TextSearchScope.Formulas))
                                {
                                    // Only strings that start with "=" count as formulas, because
                                    // a constant's Formula is the constant itself and would
                                    // otherwise be reported twice, once as Value and once as
                                    // Formula.
                                    string formula = cell.Formula as string;
                                    if (formula != null && formula.StartsWith("=") && TextMatches(formula, searchTerm, op, caseSensitive, regex, searchLength))
                                    {
                                        results.Add(new FindResult
                                        {
                                            SheetName = sheet.Name,
                                            CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                            CellFormula = formula,
                                            MatchType = "Formula",
                                            Context = Truncate(formula, 50)
                                        });
                                    }
                                }

                                if (scope.HasFlag(TextSearchScope.Comments))
                                {
                                    try
                                    {
                                        // Reading the comment has its own try, so a failure here
                                        // skips only this part and the Notes check still runs.
                                        var comment = cell.Comment;
                                        if (comment != null)
                                        {
                                            string commentText = comment.Text();
                                            if (TextMatches(commentText, searchTerm, op, caseSensitive, regex, searchLength))
                                            {
                                                results.Add(new FindResult
                                                {
                                                    SheetName = sheet.Name,
                                                    CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                                    MatchType = "Comment",
                                                    Context = Truncate(commentText, 50)
                                                });
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                if (scope.HasFlag(TextSearchScope.Notes))
                                {
                                    try
                                    {
                                        // Notes are read from the same Comment property as
                                        // comments; when both flags are set, the check below keeps
                                        // only the Comment result.
                                        var note = cell.Comment;
                                        if (note != null)
                                        {
                                            string noteText = note.Text();
                                            if (TextMatches(noteText, searchTerm, op, caseSensitive, regex, searchLength))
                                            {
                                                // Avoid duplicates by checking if already added as comment
                                                if (!scope.HasFlag(TextSearchScope.Comments))
                                                {
                                                    results.Add(new FindResult
                                                    {
                                                        SheetName = sheet.Name,
                                                        CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                                        MatchType = "Note",
                                                        Context = Truncate(noteText, 50)
                                                    });
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // The nested catches give three levels of recovery: a failing cell is skipped, a
            // failing sheet ends only that sheet's scan, and any other failure returns the results
            // found so far.
            return results;
        }

        /// <summary>
        /// Finds cells whose numeric value satisfies op against value1, and also value2 for
        /// Between, across the sheets that GetWorksheets selects; cells that are not numeric are
        /// ignored.
        /// </summary>
        public List<FindResult> SearchValues(ValueSearchOperator op, double value1, double? value2, 
            string lookIn, bool allSheets)
        {
            var results = new List<FindResult>();

            try
            {
                foreach (Worksheet sheet in GetWorksheets(lookIn, allSheets))
                {
                    try
                    {
                        var usedRange = sheet.UsedRange;
                        if (usedRange == null) continue;

                        foreach (Microsoft.Office.Interop.Excel.Range cell in usedRange.Cells)
                        {
                            try
                            {
                                var cellValue = cell.Value;
                                if (cellValue == null) continue;

                                double numValue;
                                // Numeric COM values are converted directly; anything else, such
                                // as the text "42", must parse with double.TryParse in the current
                                // culture or the cell is skipped, so booleans and words never
                                // match.
                                if (!(cellValue is double) && !(cellValue is int) && !(cellValue is decimal))
                                {
                                    // Try to parse as number
                                    if (!double.TryParse(cellValue.ToString(), out numValue))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    numValue = Convert.ToDouble(cellValue);
                                }

                                bool matches = false;
                                // Equality uses an absolute tolerance so floating-point noise
                                // still matches; 0.1 + 0.2 differs from 0.3 by about 5.6e-17, well
                                // under 1e-10, so EqualTo 0.3 finds it.
                                const double epsilon = 1e-10;

                                switch (op)
                                {
                                    case ValueSearchOperator.EqualTo:
                                        matches = Math.Abs(numValue - value1) < epsilon;
                                        break;
                                    case ValueSearchOperator.NotEqualTo:
                                        matches = Math.Abs(numValue - value1) >= epsilon;
                                        break;
                                    case ValueSearchOperator.GreaterThan:
                                        matches = numValue > value1;
                                        break;
                                    case ValueSearchOperator.GreaterThanOrEqual:
                                        matches = numValue >= value1;
                                        break;
                                    case ValueSearchOperator.LessThan:
                                        matches = numValue < value1;
                                        break;
                                    case ValueSearchOperator.LessThanOrEqual:
                                        matches = numValue <= value1;
                                        break;
                                    // Between is inclusive at both ends, so 5 to 10 matches both 5
                                    // and 10. With no value2, or with value1 above value2, nothing
                                    // matches, and any operator not listed leaves matches false.
                                    case ValueSearchOperator.Between:
                                        if (value2.HasValue)
                                        {
                                            matches = numValue >= value1 && numValue <= value2.Value;
                                        }
                                        break;
                                }

                                if (matches)
                                {
                                    // The reported value is the parsed number rather than the
                                    // cell's text, so a text cell holding "007" is reported as
                                    // "7".
                                    results.Add(new FindResult
                                    {
                                        SheetName = sheet.Name,
                                        CellAddress = cell.get_Address(false, false, XlReferenceStyle.xlA1),
                                        CellValue = numValue.ToString(),
                                        MatchType = "Value",
                                        Context = numValue.ToString()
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

            // Failures are absorbed as in SearchText: the cell or sheet is skipped, and everything
            // found so far is returned.
            return results;
        }
    }
}
