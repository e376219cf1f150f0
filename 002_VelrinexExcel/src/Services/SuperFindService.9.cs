/*
 * Performs plain substring find-and-replace on the formulas or the constant values of Excel
 * worksheet cells, and supplies helpers for choosing worksheets and testing text against a search
 * operator. Both replace methods pick either the active sheet or every sheet of the active
 * workbook, walk each sheet's used range cell by cell, write back only the cells whose text
 * changed, and return how many cells they rewrote. Errors are absorbed at cell, sheet and
 * whole-call level, so a failure never propagates and the count reflects only what succeeded.
 * GetWorksheets and TextMatches read the shared `_excelApp` and hold no state of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class SuperFindService
    {
        #region Replace Formulas

        /// <summary>
        /// Counts changed cells, not occurrences: "=A1+A1" with "A1" replaced by "B2" becomes
        /// "=B2+B2" and adds one to the count.
        /// </summary>
        public int ReplaceInFormulas(string searchTerm, string replaceTerm, bool allSheets = true)
        {
            int replacedCount = 0;
            try
            {
                // With allSheets false the single entry may be null when the active sheet is not a
                // worksheet, which the null check in the loop skips.
                IEnumerable<Excel.Worksheet> sheetsToSearch;
                if (!allSheets)
                    sheetsToSearch = new[] { _excelApp.ActiveSheet as Excel.Worksheet };
                else
                    sheetsToSearch = _excelApp.ActiveWorkbook.Sheets.Cast<Excel.Worksheet>();

                foreach (var sheet in sheetsToSearch)
                {
                    if (sheet == null) continue;
                    try
                    {
                        // Only the used range is walked, so cells outside it are never read or
                        // written.
                        foreach (Excel.Range cell in sheet.UsedRange.Cells)
                        {
                            // Cells without a formula yield their constant text here, so the
                            // leading "=" test is what keeps this method to formulas only.
                            string formula = cell.Formula as string;
                            if (formula == null || !formula.StartsWith("="))
                                continue;

                            // string.Replace is ordinal and case-sensitive and replaces every
                            // occurrence; an empty or null search term makes it throw, which the
                            // sheet-level catch absorbs, skipping that sheet.
                            string updated = formula.Replace(searchTerm, replaceTerm);
                            if (updated != formula)
                            {
                                // A write that Excel rejects leaves the cell unchanged and
                                // uncounted, and the scan goes on with the next cell.
                                try { cell.Formula = updated; replacedCount++; }
                                catch { /* locked cell */ }
                            }
                        }
                    }
                    catch { /* skip sheet */ }
                }
            }
            catch (Exception) { }
            // If the outer catch fires, the count gathered so far is still returned.
            return replacedCount;
        }

        /// <summary>
        /// Mirrors ReplaceInFormulas but acts only on constant cells, leaving formula cells
        /// untouched so their computed results are not overwritten.
        /// </summary>
        public int ReplaceInValues(string searchTerm, string replaceTerm, bool allSheets = true)
        {
            int replacedCount = 0;
            try
            {
                IEnumerable<Excel.Worksheet> sheetsToSearch;
                if (!allSheets)
                    sheetsToSearch = new[] { _excelApp.ActiveSheet as Excel.Worksheet };
                else
                    sheetsToSearch = _excelApp.ActiveWorkbook.Sheets.Cast<Excel.Worksheet>();

                foreach (var sheet in sheetsToSearch)
                {
                    if (sheet == null) continue;
                    try
                    {
                        foreach (Excel.Range cell in sheet.UsedRange.Cells)
                        {
                            // The value is turned into text first, so numbers and dates are
                            // matched by their string form.
                            object cellValue = cell.Value?.ToString();
                            if (cellValue == null || cell.Formula.ToString().StartsWith("="))
                                continue;

                            string updated = cellValue.ToString().Replace(searchTerm, replaceTerm);
                            if (updated != cellValue.ToString())
                            {
                                // The replacement is written back as a string.
                                try { cell.Value = updated; replacedCount++; }
                                catch { }
                            }
                        }
                    }
                    catch { /* skip sheet */ }
                }
            }
            catch (Exception) { }
            return replacedCount;
        }

        #endregion

        #region Get Worksheets

        /// <summary>
        /// Maps the lookIn choice to a list of worksheets, returning an empty list rather than
        /// throwing when Excel calls fail.
        /// </summary>
        private List<Excel.Worksheet> GetWorksheets(string lookIn, bool allSheets)
        {
            var sheets = new List<Excel.Worksheet>();
            try
            {
                // When allSheets is true and lookIn is neither workbook option, the active
                // workbook's sheets are used.
                if (allSheets || lookIn == "Active workbook" || lookIn == "All open workbooks")
                {
                    if (lookIn == "All open workbooks")
                    {
                        foreach (Excel.Workbook wb in _excelApp.Workbooks)
                        {
                            foreach (Excel.Worksheet ws in wb.Sheets)
                                sheets.Add(ws);
                        }
                    }
                    else
                    {
                        var wb = _excelApp.ActiveWorkbook;
                        if (wb != null)
                        {
                            foreach (Excel.Worksheet ws in wb.Sheets)
                                sheets.Add(ws);
                        }
                    }
                }
                else if (lookIn == "Selected sheet(s)")
                {
                    try
                    {
                        // SelectedSheets is read through dynamic and each item is cast to
                        // Worksheet; any failure falls back to the active sheet alone.
                        dynamic selectedSheets = _excelApp.ActiveWindow.SelectedSheets;
                        foreach (Excel.Worksheet ws in selectedSheets)
                            sheets.Add(ws);
                    }
                    catch
                    {
                        if (_excelApp.ActiveSheet is Excel.Worksheet ws)
                            sheets.Add(ws);
                    }
                }
                else
                {
                    // Any other lookIn value means the active sheet only; a non-worksheet active
                    // sheet gives an empty list.
                    if (_excelApp.ActiveSheet is Excel.Worksheet ws)
                        sheets.Add(ws);
                }
            }
            catch (Exception) { }
            return sheets;
        }

        #endregion

        #region Text Matching

        /// <summary>
        /// Lets callers tell whether lengthVal is the operand in use instead of searchTerm.
        /// </summary>
        private bool IsLengthOperator(TextSearchOperator op)
        {
            return op == TextSearchOperator.LengthEqualTo ||
                   op == TextSearchOperator.LengthNotEqualTo ||
                   op == TextSearchOperator.LengthGreaterThan ||
                   op == TextSearchOperator.LengthGreaterThanOrEqual ||
                   op == TextSearchOperator.LengthLessThan ||
                   op == TextSearchOperator.LengthLessThanOrEqual;
        }

        /// <summary>
        /// Empty or null text never matches, even for negated operators such as DoesNotContain, and
        /// an operator not listed returns false.
        /// </summary>
        private bool TextMatches(string text, string searchTerm, TextSearchOperator op, bool caseSensitive, Regex regex, double lengthVal)
        {
            if (string.IsNullOrEmpty(text)) return false;

            // Comparison is ordinal, so case folding is culture-independent.
            StringComparison comp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            switch (op)
            {
                case TextSearchOperator.Contains: return text.IndexOf(searchTerm, comp) >= 0;
                case TextSearchOperator.BeginsWith: return text.StartsWith(searchTerm, comp);
                case TextSearchOperator.EndsWith: return text.EndsWith(searchTerm, comp);
                case TextSearchOperator.DoesNotContain: return text.IndexOf(searchTerm, comp) < 0;
                case TextSearchOperator.DoesNotBeginWith: return !text.StartsWith(searchTerm, comp);
                case TextSearchOperator.DoesNotEndWith: return !text.EndsWith(searchTerm, comp);
                case TextSearchOperator.ExactMatch: return string.Equals(text, searchTerm, comp);
                // A null regex makes RegexMatch fail rather than throw.
                case TextSearchOperator.RegexMatch: return regex != null && regex.IsMatch(text);
                // lengthVal is truncated toward zero, so 3.7 compares as 3.
                case TextSearchOperator.LengthEqualTo: return text.Length == (int)lengthVal;
                case TextSearchOperator.LengthNotEqualTo: return text.Length != (int)lengthVal;
                case TextSearchOperator.LengthGreaterThan: return text.Length > (int)lengthVal;
                case TextSearchOperator.LengthGreaterThanOrEqual: return text.Length >= (int)lengthVal;
                case TextSearchOperator.LengthLessThan: return text.Length < (int)lengthVal;
                case TextSearchOperator.LengthLessThanOrEqual: return text.Length <= (int)lengthVal;
                default: return false;
            }
        }

        #endregion
    }
}
