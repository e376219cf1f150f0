/*
 * Walks the used range of each worksheet returned by GetWorksheets and tests every cell against
 * one formula-search operator, collecting matches as FindResult entries tagged "Formula". Text
 * operators inspect the A1-style formula string with Contains or a regex. Error, spill and array
 * operators query the live cell through COM. The empty-reference operators delegate to
 * FormulaReferencesEmptyCells, passing false or true as its last argument. A cell that fails is
 * skipped, a sheet that fails is logged and the loop continues, and an outer failure is logged and
 * whatever was collected so far is returned.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;
    public partial class SuperFindService
    {
        /// <summary>
        /// Search formulas across sheets using targeted Excel COM API calls.
        /// Enumerates the used cells directly and applies match criteria per cell.
        /// </summary>
        public List<FindResult> SearchFormulas(FormulaSearchOperator op, string searchTerm, string lookIn, bool allSheets)
        {
            // Filled in sheet order, then cell order within each sheet; it is returned even after
            // an exception, so it may be partial or empty.
            var results = new List<FindResult>();

            try
            {
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Excel.Worksheet worksheet in worksheets)
                {
                    try
                    {
                        // UsedRange limits the scan to the area Excel reports as used, so blank
                        // regions beyond it are never enumerated.
                        var usedRange = worksheet.UsedRange;
                        if (usedRange == null) continue;

                        // Each cell is visited individually and every property read is a separate
                        // COM call, so run time grows with the size of the used area.
                        foreach (Excel.Range cell in usedRange.Cells)
                        {
                            try
                            {
                                // Use .Formula (not .FormulaR1C1)
                                var formula = cell.Formula as string;
                                // A constant cell yields a formula string without a leading "=",
                                // so hasFormula is false for it; every operator except SpillRanges
                                // and ArrayFormulas requires hasFormula.
                                var hasFormula = formula != null && formula.StartsWith("=");

                                bool matched = false;

                                switch (op)
                                {
                                    case FormulaSearchOperator.FormulaErrors:
                                        if (hasFormula)
                                        {
                                            try
                                            {
                                                var errorValue = cell.Text?.ToString() ?? "";
                                                // For example, "#DIV/0!" starts with "#" and trims
                                                // to "DIV/0!", so it matches; "###", shown when a
                                                // column is too narrow, trims to an empty string and
                                                // does not match.
                                                matched = errorValue.StartsWith("#") && errorValue.Trim('#').Length > 0;
                                            }
                                            catch
                                            {
                                                matched = true; // Cell.Text threw = error
                                            }
                                        }
                                        break;

                                    case FormulaSearchOperator.EmptyCellReferences:
                                        if (hasFormula)
                                        {
                                            try
                                            {
                                                // Any exception from the helper is swallowed,
                                                // leaving matched false for this cell.
                                                matched = FormulaReferencesEmptyCells(cell, worksheet, formula, false);
                                            }
                                            catch { }
                                        }
                                        break;

                                    case FormulaSearchOperator.PartialInputs:
                                        if (hasFormula)
                                        {
                                            try
                                            {
                                                // The same helper with true as its last argument;
                                                // what that flag changes is decided inside
                                                // FormulaReferencesEmptyCells.
                                                matched = FormulaReferencesEmptyCells(cell, worksheet, formula, true);
                                            }
                                            catch { }
                                        }
                                        break;

                                    case FormulaSearchOperator.DirectLinks:
                                        if (hasFormula)
                                        {
                                            // Substring(1) strips the "=". For example,
                                            // "=Sheet2!$B$4" leaves "Sheet2!$B$4", which matches;
                                            // "=SUM(A1)" is rejected by the "(" test; "=A1+1"
                                            // fails because "+" is outside the pattern.
                                            var body = formula.Substring(1).Trim();
                                            // The pattern allows an optional prefix of quotes,
                                            // word characters, brackets, "!" and ".", then a 1–3
                                            // letter column and a row number, each optionally
                                            // preceded by "$", then an optional ":" range end.
                                            matched = !body.Contains("(")
                                                   && Regex.IsMatch(body,
                                                       @"^['\w\[\]!.]*\$?[A-Z]{1,3}\$?\d+(\:\$?[A-Z]{1,3}\$?\d+)?$",
                                                       RegexOptions.IgnoreCase);
                                        }
                                        break;

                                    case FormulaSearchOperator.OffSheetReferences:
                                        if (hasFormula)
                                        {
                                            // The test is purely textual: any "!" anywhere in the
                                            // formula text counts.
                                            matched = formula.Contains("!");
                                        }
                                        break;

                                    case FormulaSearchOperator.ExternalWorkbookReferences:
                                        if (hasFormula)
                                        {
                                            // Excel writes external workbook names in brackets, as
                                            // in "[Book.xlsx]Sheet1!A1", so any "[" in the formula
                                            // text counts.
                                            matched = formula.Contains("[");
                                        }
                                        break;

                                    case FormulaSearchOperator.FormulasUsingFunction:
                                        if (hasFormula)
                                        {
                                            if (string.IsNullOrEmpty(searchTerm))
                                            {
                                                // With no term given, any identifier followed by
                                                // optional spaces and "(" counts, so "=SUM(A1)"
                                                // matches and "=A1+B1" does not.
                                                matched = Regex.IsMatch(formula, @"[A-Za-z_]\w*\s*\(");
                                            }
                                            else
                                            {
                                                // Word-boundary anchored, case-insensitive.
                                                // (?<![A-Za-z_]) stops SUMIF matching inside SSUMIF.
                                                matched = Regex.IsMatch(formula,
                                                    @"(?<![A-Za-z_])" + Regex.Escape(searchTerm) + @"\s*\(",
                                                    RegexOptions.IgnoreCase);
                                            }
                                        }
                                        break;

                                    // This operator does not check hasFormula. SpillRange is read
                                    // through dynamic late binding, and if the read throws,
                                    // matched stays false.
                                    case FormulaSearchOperator.SpillRanges:
                                        try
                                        {
                                            matched = ((dynamic)cell).SpillRange != null;
                                        }
                                        catch { }
                                        break;

                                    case FormulaSearchOperator.ArrayFormulas:
                                        try
                                        {
                                            // HasArray reports array formulas. If it throws or
                                            // returns false, the SpillRange check below gets a
                                            // chance to match the cell.
                                            matched = cell.HasArray;
                                        }
                                        catch { }
                                        // fall back to SpillRange detection for array-spill cells
                                        if (!matched)
                                        {
                                            try
                                            {
                                                matched = ((dynamic)cell).SpillRange != null;
                                            }
                                            catch { }
                                        }
                                        break;
                                }

                                if (matched)
                                {
                                    // CellFormula falls back to an empty string when formula is
                                    // null. Context holds the first 50 characters of the formula,
                                    // or of the value when there is no formula.
                                    results.Add(new FindResult
                                    {
                                        SheetName = worksheet.Name,
                                        CellAddress = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1),
                                        CellFormula = formula ?? "",
                                        CellValue = cell.get_Value()?.ToString(),
                                        MatchType = "Formula",
                                        Context = Truncate(formula ?? cell.get_Value()?.ToString() ?? "", 50)
                                    });
                                }
                            }
                            catch
                            {
                                // Skip cells that cannot be read
                            }
                        }
                    }
                    catch (Exception sheetEx)
                    {
                        // Only this sheet's remaining cells are abandoned; the foreach moves on to
                        // the next worksheet.
                        System.Diagnostics.Debug.WriteLine($"Error searching sheet {worksheet.Name}: {sheetEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached if GetWorksheets or the worksheet enumeration itself throws; results
                // found before the failure are kept.
                System.Diagnostics.Debug.WriteLine($"SearchFormulasWithExcelApi error: {ex.Message}");
            }

            // The caller cannot tell a failed search from one that found nothing, because both
            // return a list; the failure details go only to the debug output.
            return results;
        }
    }
}
