/*
 * Walks an Excel workbook through COM interop and collects hits into a shared List<FindResult>
 * that every helper appends to. SearchWorksheet checks each used cell's value, formula and comment
 * according to the scope string, and SearchNamedRanges checks workbook name identifiers.
 * SearchDataValidation and SearchPivotTables take no search term: they list the validated cells
 * and pivot tables they find. Text tests go through Matches, which uses the compiled Regex in
 * regex mode and a case-insensitive substring test otherwise. Exceptions are swallowed, so a
 * failure ends a helper quietly and keeps any results already added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// Advanced search and replace service with regex and multi-sheet support
    /// </summary>
    public partial class SuperFindService
    {
        /// <summary>
        /// Scope is lowercased and tested by substring, so "value,formula" searches both and "all"
        /// searches all three. One cell can therefore yield up to three results. Context keeps the
        /// first 50 characters plus "...", so a 60-character value is shown as 50 characters and an
        /// ellipsis.
        /// </summary>
        private void SearchWorksheet(Excel.Worksheet worksheet, string searchTerm, string scope, bool useRegex, Regex regex, List<FindResult> results)
        {
            // An exception on any cell ends the scan of the whole sheet, but results added before
            // it stay in the list.
            try
            {
                foreach (Excel.Range cell in worksheet.UsedRange.Cells)
                {
                    // Search values
                    if (scope.ToLower().Contains("value") || scope.ToLower() == "all")
                    {
                        // An empty cell gives a null Value, so it is skipped before Matches is
                        // called.
                        var cellValue = cell.Value?.ToString();
                        if (cellValue != null && Matches(cellValue, searchTerm, useRegex, regex))
                        {
                            results.Add(new FindResult
                            {
                                SheetName = worksheet.Name,
                                CellAddress = cell.Address[false, false],
                                CellValue = cellValue,
                                MatchType = "Value",
                                Context = cellValue.Length > 50 ? cellValue.Substring(0, 50) + "..." : cellValue
                            });
                        }
                    }

                    // Search formulas
                    if (scope.ToLower().Contains("formula") || scope.ToLower() == "all")
                    {
                        // The cast gives null when Formula is not a string, and such a cell is
                        // skipped. For a constant cell Excel returns the constant as the formula,
                        // so that cell can be reported under both Value and Formula.
                        var formula = cell.Formula as string;
                        if (formula != null && Matches(formula, searchTerm, useRegex, regex))
                        {
                            results.Add(new FindResult
                            {
                                SheetName = worksheet.Name,
                                CellAddress = cell.Address[false, false],
                                CellFormula = formula,
                                MatchType = "Formula",
                                Context = formula.Length > 50 ? formula.Substring(0, 50) + "..." : formula
                            });
                        }
                    }

                    // Search comments
                    if (scope.ToLower().Contains("comment") || scope.ToLower() == "all")
                    {
                        // This inner try keeps a failed comment read from ending the rest of the
                        // sheet scan. Only that cell's comment check is lost.
                        try
                        {
                            var comment = cell.Comment;
                            if (comment != null)
                            {
                                var commentText = comment.Text();
                                if (Matches(commentText, searchTerm, useRegex, regex))
                                {
                                    results.Add(new FindResult
                                    {
                                        SheetName = worksheet.Name,
                                        CellAddress = cell.Address[false, false],
                                        MatchType = "Comment",
                                        Context = commentText.Length > 50 ? commentText.Substring(0, 50) + "..." : commentText
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only the name identifier is matched. RefersTo is not searched and is stored in
        /// CellFormula only for display. SheetName is the fixed label "Names".
        /// </summary>
        private void SearchNamedRanges(Excel.Workbook workbook, string searchTerm, bool useRegex, Regex regex, List<FindResult> results)
        {
            try
            {
                foreach (Excel.Name name in workbook.Names)
                {
                    if (Matches(name.Name, searchTerm, useRegex, regex))
                    {
                        results.Add(new FindResult
                        {
                            SheetName = "Names",
                            CellAddress = name.Name,
                            CellFormula = name.RefersTo,
                            MatchType = "Name"
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null or empty text never matches. If useRegex is true but regex is null, the method
        /// falls back to the plain case-insensitive substring test on searchTerm.
        /// </summary>
        private bool Matches(string text, string searchTerm, bool useRegex, Regex regex)
        {
            if (string.IsNullOrEmpty(text)) return false;

            if (useRegex && regex != null)
            {
                return regex.IsMatch(text);
            }
            else
            {
                return text.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Returns "" for null or empty input. With maxLength 5, "abcdefg" becomes "abcde...", so
        /// the result can be up to maxLength + 3 characters long.
        /// </summary>
        private string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Records each used cell whose Validation object could be read and whose Type could be
        /// fetched. When that access throws, the inner catch skips only that cell.
        /// </summary>
        private void SearchDataValidation(Excel.Worksheet ws, List<FindResult> results)
        {
            try
            {
                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                foreach (Excel.Range cell in usedRange.Cells)
                {
                    try
                    {
                        var validation = cell.Validation;
                        if (validation != null)
                        {
                            var validationType = validation.Type;
                            results.Add(new FindResult
                            {
                                SheetName = ws.Name,
                                CellAddress = cell.Address[false, false],
                                CellValue = cell.Value?.ToString(),
                                MatchType = "Data Validation",
                                Context = $"Validation Type: {validationType}"
                            });
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Type.Missing asks for the whole PivotTables collection. The name falls back to
        /// "PivotTable".
        /// </summary>
        private void SearchPivotTables(Excel.Worksheet ws, List<FindResult> results)
        {
            try
            {
                var pivotTableables = ws.PivotTables(Type.Missing);
                foreach (Excel.PivotTable pivotTable in pivotTableables)
                {
                    try
                    {
                        string pivotName = pivotTable.Name ?? "PivotTable";
                        // A1 is kept as the address when the table's top-left cell cannot be read.
                        string cellAddress = "A1"; // Default to cell A1
                        
                        try
                        {
                            // Uses the first cell of TableRange1, the table's top-left corner. The
                            // null-conditional chain and the inner catch both fall back to the
                            // default A1.
                            cellAddress = pivotTable.TableRange1?.Cells[1, 1]?.Address[false, false] ?? "A1";
                        }
                        catch { }
                        
                        results.Add(new FindResult
                        {
                            SheetName = ws.Name,
                            CellAddress = cellAddress,
                            CellValue = pivotName,
                            MatchType = "Pivot Table",
                            Context = $"Pivot Table: {pivotName}"
                        });
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
