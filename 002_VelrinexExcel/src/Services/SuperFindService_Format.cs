/*
 * Searches worksheet cells for one chosen formatting trait and collects each matching cell as a
 * FindResult. SearchFormats first turns the text parameter into up to two numbers, asks
 * GetWorksheets for the sheets to scan, and then walks each cell of every sheet's used range,
 * testing it through the Excel interop object model. Numeric operators compare against those
 * parsed numbers, while font-name, number-format and fill-color operators use the raw parameter
 * text. Border operators hand the work to HasBorderEdge, passing null to accept any edge. Errors
 * are swallowed per cell, per sheet and for the whole search, so the caller gets whatever was
 * found before a failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;

namespace Velrinex.Excel.Services
{
    public partial class SuperFindService
    {
        /// <summary>
        /// The op value picks exactly one test per cell; param carries its operand (a number, a
        /// "low;high" pair, a font name, a number format or an HTML color), and lookIn and
        /// allSheets only reach GetWorksheets.
        /// </summary>
        public List<FindResult> SearchFormats(FormatSearchOperator op, string param, string lookIn, bool allSheets)
        {
            // Created before the outer try so that even a failure during setup still returns a
            // list, empty in that case.
            var results = new List<FindResult>();
            try
            {
                // Both bounds start at 0 and stay 0 when the parameter is missing or unparsable,
                // because TryParse writes 0 to its out value on failure.
                double valA = 0, valB = 0;
                if (!string.IsNullOrEmpty(param))
                {
                    // A semicolon marks a range for the Between operators. For example, "10;14"
                    // gives valA = 10 and valB = 14, so FontSizeBetween accepts an 11-point font
                    // and FontSizeNotBetween accepts a 15-point one.
                    if (param.Contains(";"))
                    {
                        var parts = param.Split(';');
                        // Parsing follows the current culture's number rules, so the decimal
                        // separator the user types must match it.
                        double.TryParse(parts[0], out valA);
                        // With "10;" the second part is empty, its parse fails, and valB is 0.
                        if (parts.Length > 1) double.TryParse(parts[1], out valB);
                    }
                    else
                    {
                        // A single number only sets valA. For example, "2" makes LeftIndent match
                        // indent level 2 exactly, while an empty parameter leaves valA at 0 and
                        // LeftIndent then matches any positive indent.
                        double.TryParse(param, out valA);
                    }
                }

                // Each sheet returned here is scanned in turn, and results stay in the order the
                // sheets come back.
                var worksheets = GetWorksheets(lookIn, allSheets);

                foreach (Worksheet sheet in worksheets)
                {
                    // A sheet that throws, such as on reading UsedRange, is skipped without losing
                    // results already gathered from earlier sheets.
                    try
                    {
                        // Only the used range is scanned, so formatting on cells outside it, such
                        // as fills on empty cells beyond the last used row, is never found.
                        var range = sheet.UsedRange;
                        if (range == null) continue;

                        // Enumerating Cells visits one single-cell Range per iteration, so every
                        // property read below is a separate COM call. NumberFormatMatchesSelection
                        // also rereads the application's current selection for every cell.
                        foreach (ExcelRange cell in range.Cells)
                        {
                            // The per-cell try keeps one unreadable cell from ending the scan of
                            // the rest of the sheet.
                            try
                            {
                                // The match flag starts false and each operator's own try leaves
                                // it false when a property read or cast throws. This means a
                                // failed read fails negated tests such as FontNotBold too. For the
                                // bold and italic tests, any value that is not a true bool counts
                                // as not bold or not italic. FillColorEqualTo converts the HTML
                                // color to an OLE BGR integer, so "#FF0000" becomes 255 before it
                                // is compared with Interior.Color.
                                bool match = false;

                                // --- CONDITIONAL FORMATTING ---
                                if (op == FormatSearchOperator.ConditionalFormatting)
                                {
                                    // Any conditional format rule on the cell counts as a match,
                                    // whatever the rule's type or whether it currently applies.
                                    try
                                    {
                                        // Check if any conditional formatting exists on this cell
                                        if (cell.FormatConditions.Count > 0) match = true;
                                    }
                                    catch { }
                                }

                                else if (op == FormatSearchOperator.FontBold) { try { match = cell.Font.Bold is bool bold && bold; } catch { } }
                                else if (op == FormatSearchOperator.FontNotBold) { try { match = !(cell.Font.Bold is bool notBold && notBold); } catch { } }
                                else if (op == FormatSearchOperator.FontItalicized) { try { match = cell.Font.Italic is bool italic && italic; } catch { } }
                                else if (op == FormatSearchOperator.FontNotItalicized) { try { match = !(cell.Font.Italic is bool notItalic && notItalic); } catch { } }
                                else if (op == FormatSearchOperator.FontUnderlined) { try { if ((int)(dynamic)cell.Font.Underline != (int)XlUnderlineStyle.xlUnderlineStyleNone) match = true; } catch { } }
                                else if (op == FormatSearchOperator.FontNotUnderlined) { try { if ((int)(dynamic)cell.Font.Underline == (int)XlUnderlineStyle.xlUnderlineStyleNone) match = true; } catch { } }

                                else if (op == FormatSearchOperator.FontSizeEqualTo) { try { if (Math.Abs((double)(dynamic)cell.Font.Size - valA) < 0.01) match = true; } catch { } }
                                else if (op == FormatSearchOperator.FontSizeNotEqualTo) { try { if (Math.Abs((double)(dynamic)cell.Font.Size - valA) >= 0.01) match = true; } catch { } }
                                else if (op == FormatSearchOperator.FontSizeGreaterThan) { try { if ((double)(dynamic)cell.Font.Size > valA) match = true; } catch { } }
                                else if (op == FormatSearchOperator.FontSizeLessThan) { try { if ((double)(dynamic)cell.Font.Size < valA) match = true; } catch { } }
                                else if (op == FormatSearchOperator.FontSizeBetween) { try { var size = (double)(dynamic)cell.Font.Size; match = size >= valA && size <= valB; } catch { } }
                                else if (op == FormatSearchOperator.FontSizeNotBetween) { try { var size = (double)(dynamic)cell.Font.Size; match = size < valA || size > valB; } catch { } }

                                else if (op == FormatSearchOperator.FontNameEqualTo) { try { match = String.Equals((dynamic)cell.Font.Name?.ToString(), param, StringComparison.OrdinalIgnoreCase); } catch { } }
                                else if (op == FormatSearchOperator.FontNameNotEqualTo) { try { match = !String.Equals((dynamic)cell.Font.Name?.ToString(), param, StringComparison.OrdinalIgnoreCase); } catch { } }

                                else if (op == FormatSearchOperator.HasFill) { try { var colorIndex = (dynamic)cell.Interior.ColorIndex; match = colorIndex != null && (int)colorIndex != (int)XlColorIndex.xlColorIndexNone; } catch { } }
                                else if (op == FormatSearchOperator.FillColorEqualTo) { try { if (!string.IsNullOrEmpty(param)) { int oleColor = ColorTranslator.ToOle(ColorTranslator.FromHtml(param)); match = (int)(double)(dynamic)cell.Interior.Color == oleColor; } } catch { } }

                                else if (op == FormatSearchOperator.NumberFormatMatchesSelection) { try { var sel = _excelApp.Selection as ExcelRange; string selFormat = sel?.NumberFormat?.ToString(); match = String.Equals((dynamic)cell.NumberFormat?.ToString(), selFormat, StringComparison.OrdinalIgnoreCase); } catch { } }
                                else if (op == FormatSearchOperator.NumberFormatEqualTo) { try { match = String.Equals((dynamic)cell.NumberFormat?.ToString(), param, StringComparison.OrdinalIgnoreCase); } catch { } }
                                else if (op == FormatSearchOperator.NumberFormatContains) { try { var fmt = (dynamic)cell.NumberFormat?.ToString() ?? ""; match = fmt.IndexOf(param ?? "", StringComparison.OrdinalIgnoreCase) >= 0; } catch { } }

                                else if (op == FormatSearchOperator.RowHeightEqualTo) { try { match = Math.Abs((double)(dynamic)cell.RowHeight - valA) < 0.01; } catch { } }
                                else if (op == FormatSearchOperator.RowHeightNotEqualTo) { try { match = Math.Abs((double)(dynamic)cell.RowHeight - valA) >= 0.01; } catch { } }
                                else if (op == FormatSearchOperator.RowHeightGreaterThan) { try { match = (double)(dynamic)cell.RowHeight > valA; } catch { } }
                                else if (op == FormatSearchOperator.RowHeightLessThan) { try { match = (double)(dynamic)cell.RowHeight < valA; } catch { } }

                                else if (op == FormatSearchOperator.ColumnWidthEqualTo) { try { match = Math.Abs((double)(dynamic)cell.ColumnWidth - valA) < 0.01; } catch { } }
                                else if (op == FormatSearchOperator.ColumnWidthNotEqualTo) { try { match = Math.Abs((double)(dynamic)cell.ColumnWidth - valA) >= 0.01; } catch { } }
                                else if (op == FormatSearchOperator.ColumnWidthGreaterThan) { try { match = (double)(dynamic)cell.ColumnWidth > valA; } catch { } }
                                else if (op == FormatSearchOperator.ColumnWidthLessThan) { try { match = (double)(dynamic)cell.ColumnWidth < valA; } catch { } }

                                else if (op == FormatSearchOperator.VerticalAlignedTop) { try { match = (int)(dynamic)cell.VerticalAlignment == (int)XlVAlign.xlVAlignTop; } catch { } }
                                else if (op == FormatSearchOperator.VerticalAlignedMiddle) { try { match = (int)(dynamic)cell.VerticalAlignment == (int)XlVAlign.xlVAlignCenter; } catch { } }
                                else if (op == FormatSearchOperator.VerticalAlignedBottom) { try { match = (int)(dynamic)cell.VerticalAlignment == (int)XlVAlign.xlVAlignBottom; } catch { } }
                                else if (op == FormatSearchOperator.HorizontalAlignedLeft) { try { match = (int)(dynamic)cell.HorizontalAlignment == (int)XlHAlign.xlHAlignLeft; } catch { } }
                                else if (op == FormatSearchOperator.HorizontalAlignedCenter) { try { match = (int)(dynamic)cell.HorizontalAlignment == (int)XlHAlign.xlHAlignCenter; } catch { } }
                                else if (op == FormatSearchOperator.HorizontalAlignedCenterAcross) { try { match = (int)(dynamic)cell.HorizontalAlignment == (int)XlHAlign.xlHAlignCenterAcrossSelection; } catch { } }
                                else if (op == FormatSearchOperator.HorizontalAlignedRight) { try { match = (int)(dynamic)cell.HorizontalAlignment == (int)XlHAlign.xlHAlignRight; } catch { } }

                                else if (op == FormatSearchOperator.LeftIndent) { try { int indent = (int)(dynamic)cell.IndentLevel; match = valA > 0 ? indent == (int)valA : indent > 0; } catch { } }
                                else if (op == FormatSearchOperator.RightIndent) { try { int indent = (int)(dynamic)cell.IndentLevel; match = ((int)(dynamic)cell.HorizontalAlignment == (int)XlHAlign.xlHAlignRight) && indent > 0; if (valA > 0) match = match && indent == (int)valA; } catch { } }

                                // --- BORDERS ---
                                else if (op == FormatSearchOperator.BordersAny) { try { match = HasBorderEdge(cell, null); } catch { } }
                                else if (op == FormatSearchOperator.BordersTop) { try { match = HasBorderEdge(cell, XlBordersIndex.xlEdgeTop); } catch { } }
                                else if (op == FormatSearchOperator.BordersBottom) { try { match = HasBorderEdge(cell, XlBordersIndex.xlEdgeBottom); } catch { } }
                                else if (op == FormatSearchOperator.BordersLeft) { try { match = HasBorderEdge(cell, XlBordersIndex.xlEdgeLeft); } catch { } }
                                else if (op == FormatSearchOperator.BordersRight) { try { match = HasBorderEdge(cell, XlBordersIndex.xlEdgeRight); } catch { } }

                                else if (op == FormatSearchOperator.Footnotes)
                                {
                                    // The footnote test has two parts: a text pattern first, then
                                    // a formatting fallback only when the pattern fails.
                                    try
                                    {
                                        // An empty cell yields an empty string, which fails both
                                        // the pattern and the superscript check that follows.
                                        string text = (dynamic)cell.Value?.ToString() ?? "";
                                        // The pattern matches text that, after optional leading
                                        // whitespace, starts with "(", "[", "*" or "^" followed by
                                        // a digit, or starts with digits followed by ")" or "]".
                                        // For example, "(1) Source" and "12] note" match, but "1.5
                                        // kg" does not.
                                        match = Regex.IsMatch(text, @"^\s*[\(\[\*\^]\d|^\s*\d+[\)\]]");
                                        // Characters is 1-based, so [1, 1] is the first character
                                        // alone; a superscript first character such as a raised
                                        // "1" marks the cell as a footnote even without the
                                        // pattern.
                                        if (!match) { try { if (text.Length > 0 && cell.Characters[1, 1].Font.Superscript is bool superscript && superscript) match = true; } catch { } }
                                    }
                                    catch { }
                                }
                                else if (op == FormatSearchOperator.MergedCells) { try { match = cell.MergeCells is bool merged && merged; } catch { } }

                                // The address is relative and in A1 style, for example "B7" rather
                                // than "$B$7". CellValue is null for an empty cell, and Context
                                // records which operator matched.
                                if (match) results.Add(new FindResult { SheetName = sheet.Name, CellAddress = cell.get_AddressLocal(false, false, XlReferenceStyle.xlA1), CellValue = cell.Value?.ToString(), MatchType = "Format", Context = op.ToString() });
                            }
                            catch { }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            // Reached after any swallowed error as well, so a partial scan still returns the
            // matches collected up to that point.
            return results;
        }
    }
}
