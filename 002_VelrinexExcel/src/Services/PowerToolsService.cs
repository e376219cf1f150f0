using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Velrinex.Core.ColorPalette;
using Velrinex.Core.Dialogs;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Spreadsheet power-tool operations on the Excel object model.
    /// </summary>
    public class PowerToolsService
    {
        private readonly Excel.Application _excelApp;
        private readonly Dictionary<string, object> _softDisabledValues;
        private bool _maximizeViewEnabled;
        private readonly List<string> _watchList;
        private Excel.Range _copySource;
        private Excel.Range _lastSelection;
        private uint _copySourceSeq;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
        private static extern uint GetClipboardSequenceNumber();

        public PowerToolsService(Excel.Application excelApp)
        {
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
            _softDisabledValues = new Dictionary<string, object>();
            _maximizeViewEnabled = false;
            _watchList = new List<string>();
        }

        #region Fill Operations

        public void FastFillRight(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Get the first cell to use as source
                dynamic firstCell = range.Cells[1, 1];
                int startRow = firstCell.Row;
                int startCol = firstCell.Column;
                Excel.Worksheet ws = (Excel.Worksheet)firstCell.Parent;

                // Extend across the run of non-empty cells to the right
                int lastCol = startCol;
                dynamic nextCell = ws.Cells[startRow, startCol + 1];
                // 16384 is the last worksheet column. The bound stops the scan at the sheet's edge
                // even when the whole row is filled.
                while (nextCell != null && nextCell.Value != null && lastCol < 16384)
                {
                    lastCol++;
                    nextCell = ws.Cells[startRow, lastCol + 1];
                }

                // When the cell to the right is empty there is nothing to fill into, and nothing
                // happens.
                if (lastCol > startCol)
                {
                    dynamic lastCell = ws.Cells[startRow, lastCol];
                    // AutoFill needs a destination that includes the source cell, so the range
                    // starts at firstCell.
                    firstCell.AutoFill(
                        ws.Range[firstCell, lastCell],
                        Excel.XlAutoFillType.xlFillDefault);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void FastFillDown(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Get the first cell to use as source
                dynamic firstCell = range.Cells[1, 1];
                int startRow = firstCell.Row;
                int startCol = firstCell.Column;
                Excel.Worksheet ws = (Excel.Worksheet)firstCell.Parent;

                // Extend down the run of non-empty cells below
                int lastRow = startRow;
                dynamic nextCell = ws.Cells[startRow + 1, startCol];
                // 1048576 is the last worksheet row and bounds the downward scan the same way.
                while (nextCell != null && nextCell.Value != null && lastRow < 1048576)
                {
                    lastRow++;
                    nextCell = ws.Cells[lastRow + 1, startCol];
                }

                // An empty cell directly below means nothing is filled.
                if (lastRow > startRow)
                {
                    dynamic lastCell = ws.Cells[lastRow, startCol];
                    firstCell.AutoFill(
                        ws.Range[firstCell, lastCell],
                        Excel.XlAutoFillType.xlFillDefault);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Input Operations

        public void FlipSign(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    // Check if cell contains a formula
                    if (cell.Value != null)
                    {
                        string formula = cell.Formula as string;
                        if (formula != null && formula.StartsWith("="))
                        {
                            // It's a formula, update the reference
                            // Only a whole negated group "=-(X)" is unwrapped to "=X". A leading
                            // minus that covers one term ("=-A1+B1") or a leading group
                            // ("=(A1)*2") is wrapped like any other formula.
                            if (formula.StartsWith("=-(") && IsSingleOuterParenGroup(formula.Substring(2)))
                            {
                                // Remove negative sign
                                cell.Formula = "=" + formula.Substring(3, formula.Length - 4);
                            }
                            else
                            {
                                // Wrap with negative
                                cell.Formula = "=-(" + formula.Substring(1) + ")";
                            }
                        }
                        else
                        {
                            // It's a value, negate it
                            double val;
                            // Text that does not parse as a number is left unchanged.
                            if (double.TryParse(cell.Value.ToString(), out val))
                            {
                                cell.Value = -val;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void SoftDisable(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    // Skip empty cells
                    if (cell.Value == null)
                        continue;
                    
                    // Keys are relative A1 addresses without the sheet name, so C5 on one sheet
                    // and C5 on another share one entry.
                    string cellAddress = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    
                    // Store original value
                    object originalValue = cell.Formula as string ?? cell.Value;
                    
                    // Add hidden comment with original formula
                    Excel.Comment comment = cell.AddComment(originalValue.ToString());
                    comment.Visible = false;
                    
                    // Store in dictionary
                    _softDisabledValues[cellAddress] = originalValue;
                    
                    // Set to zero
                    cell.Value = 0;
                    
                    // Make it visibly disabled (grayed out, strikethrough)
                    cell.Font.Strikethrough = true;
                    cell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Gray);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void SoftEnable(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    string cellAddress = cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    
                    // Restore original value if it exists
                    if (_softDisabledValues.ContainsKey(cellAddress))
                    {
                        object originalValue = _softDisabledValues[cellAddress];
                        string formula = originalValue as string;
                        // Strings beginning with "=" go back as formulas. Anything else is written
                        // as a value.
                        if (formula != null && formula.StartsWith("="))
                        {
                            cell.Formula = formula;
                        }
                        else
                        {
                            cell.Value = originalValue;
                        }
                        // The entry is removed once the cell is restored, so a second enable
                        // leaves the cell alone.
                        _softDisabledValues.Remove(cellAddress);
                    }
                    
                    // Remove comment
                    try
                    {
                        if (cell.Comment != null)
                        {
                            cell.Comment.Delete();
                        }
                    }
                    catch { }
                    
                    // Restore font styling
                    cell.Font.Strikethrough = false;
                    // -4105 is xlColorIndexAutomatic. It resets the colour set by SoftDisable.
                    cell.Font.ColorIndex = -4105; // Automatic/black
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void HardDisable(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    // Simply set to zero - no comment
                    cell.Value = 0;
                    
                    // Make it visibly disabled (red font)
                    cell.Font.Strikethrough = true;
                    cell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region View Operations

        public void MaximizeView()
        {
            try
            {
                // The flag is inverted before use, so each call toggles. It starts false, so the
                // first call hides the bars.
                _maximizeViewEnabled = !_maximizeViewEnabled;
                
                // The formula bar and status bar are application-wide. Headings belong to the
                // active window only.
                _excelApp.DisplayFormulaBar = !_maximizeViewEnabled;
                _excelApp.DisplayStatusBar = !_maximizeViewEnabled;
                
                Excel.Window window = _excelApp.ActiveWindow;
                if (window != null)
                {
                    window.DisplayHeadings = !_maximizeViewEnabled;
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void ToggleGridlines()
        {
            try
            {
                Excel.Window window = _excelApp.ActiveWindow;
                if (window != null)
                {
                    window.DisplayGridlines = !window.DisplayGridlines;
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region File Operations

        /// <summary>
        /// Quick Save Up.
        /// Saves the active workbook as a new versioned copy.
        /// Scans the directory for existing versions and increments.
        /// E.g. Model.xlsx → Model_v2.xlsx (if Model_v2.xlsx exists → Model_v3.xlsx).
        /// </summary>
        public void QuickSaveUp()
        {
            try
            {
                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                if (wb == null)
                    throw new InvalidOperationException("No active workbook.");

                string currentPath = wb.FullName;
                string ext = System.IO.Path.GetExtension(currentPath);
                string baseName = System.IO.Path.GetFileNameWithoutExtension(currentPath);
                string dir = System.IO.Path.GetDirectoryName(currentPath);

                int nextVersion = 2;
                string newPath;

                // Versions always start at _v2, and the first free number is taken. If Model_v2
                // and Model_v3 exist, the copy is Model_v4. Saving from Model_v4.xlsx gives
                // Model_v4_v2.xlsx because the existing suffix is not parsed.
                do
                {
                    newPath = System.IO.Path.Combine(dir, $"{baseName}_v{nextVersion}{ext}");
                    // The increment comes after the path is built, so nextVersion is one ahead of
                    // the name in use when the loop exits. It is not read after that.
                    nextVersion++;
                } while (System.IO.File.Exists(newPath));

                // After SaveAs the open workbook is the new copy, and further saves go to the new
                // file.
                wb.SaveAs(
                    newPath,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
            }
            catch (Exception ex)
            {
                // Re-throw so callers can decide how to show the error
                throw;
            }
        }

        #endregion

        #region Format Operations

        public void ErrorWrap(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    if (cell.Value != null)
                    {
                        string formula = cell.Formula as string;
                        if (formula != null && formula.StartsWith("="))
                        {
                            // Wrap with IFERROR(..., 0)
                            cell.Formula = $"=IFERROR({formula.Substring(1)}, 0)";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void CommentFormula(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    string formula = cell.Formula as string;
                    if (formula != null && formula.StartsWith("="))
                    {
                        // Add comment with formula
                        cell.AddComment(formula);
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void CleanCells(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    // Only text constants are cleaned: formulas, numbers, dates and empty cells
                    // are left alone.
                    object hasFormulaObj = cell.HasFormula;
                    if (hasFormulaObj is bool && (bool)hasFormulaObj) continue;
                    string text = cell.Value as string;
                    if (string.IsNullOrEmpty(text)) continue;

                    // As CLEAN then TRIM do: control characters are removed, runs of spaces
                    // become one and the ends are trimmed. A cell is written only when it changed.
                    string cleaned = System.Text.RegularExpressions.Regex.Replace(text, @"[\x00-\x1F\x7F]", "");
                    cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, " {2,}", " ").Trim(' ');
                    if (cleaned != text)
                    {
                        cell.Value = cleaned;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Format Operations (continued)

        public void AnchorFormulaCycle(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // The pattern matches A1-style references: an optional "$", one to three column
                // letters, an optional "$", then one to seven row digits. The lookbehind stops
                // matches inside longer names such as "XA1B" or "Sheet1". The lookahead on "("
                // keeps a function name ending in digits, like "LOG10(", from being read as a
                // cell. IgnoreCase lets lower-case references such as "a1" match too.
                var pattern = new System.Text.RegularExpressions.Regex(
                    @"(?<![A-Za-z0-9_])(\$?)([A-Z]{1,3})(\$?)(\d{1,7})(?![A-Za-z0-9_(])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Determine cycle state from first formula found
                int? nextState = null;
                foreach (Excel.Range area in range.Areas)
                {
                    foreach (Excel.Range cell in area.Cells)
                    {
                        string formula = cell.Formula as string;
                        if (!string.IsNullOrEmpty(formula) && formula.StartsWith("="))
                        {
                            var m = pattern.Match(formula);
                            if (m.Success)
                            {
                                bool hasCol = m.Groups[1].Value == "$";
                                bool hasRow = m.Groups[3].Value == "$";
                                int currentState;
                                // States follow the usual F4 order: 0 is $A$1, 1 is A$1, 2 is $A1,
                                // 3 is A1. So "=$A1+B2" reads state 2 from "$A1", and every
                                // reference becomes state 3: "=A1+B2".
                                if (hasCol && hasRow) currentState = 0;
                                else if (!hasCol && hasRow) currentState = 1;
                                else if (hasCol && !hasRow) currentState = 2;
                                else currentState = 3;
                                // Wraps 3 back to 0, so a fully relative reference cycles to fully
                                // absolute.
                                nextState = (currentState + 1) % 4;
                                break;
                            }
                        }
                    }
                    // The inner break leaves only the cell loop, so this check is needed to stop
                    // scanning further areas.
                    if (nextState.HasValue) break;
                }
                // No formula with a reference anywhere in the range: nothing is changed and screen
                // updating is never touched.
                if (!nextState.HasValue) return;

                int ns = nextState.Value;

                dynamic app = range.Application;
                // The caller's ScreenUpdating setting is saved and put back in the finally block.
                // An exception part way through then cannot leave the screen frozen.
                bool prevUpdating = app.ScreenUpdating;
                try
                {
                    app.ScreenUpdating = false;
                    foreach (Excel.Range area in range.Areas)
                    {
                        foreach (Excel.Range cell in area.Cells)
                        {
                            string formula = cell.Formula as string;
                            if (!string.IsNullOrEmpty(formula) && formula.StartsWith("="))
                            {
                                // Groups 1 and 3 hold the old "$" signs and are thrown away. Only
                                // the column (group 2) and the row (group 4) are kept, and the new
                                // anchoring is rebuilt around them.
                                string newFormula = pattern.Replace(formula, m =>
                                {
                                    string col = m.Groups[2].Value;
                                    string row = m.Groups[4].Value;
                                    switch (ns)
                                    {
                                        case 0: return "$" + col + "$" + row;
                                        case 1: return col + "$" + row;
                                        case 2: return "$" + col + row;
                                        case 3: return col + row;
                                        default: return m.Value;
                                    }
                                });
                                // A cell is written only when its text actually changed. This
                                // avoids needless recalculation and keeps cells whose references
                                // already match the target state untouched.
                                if (newFormula != formula)
                                {
                                    cell.Formula = newFormula;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    app.ScreenUpdating = prevUpdating;
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void Flatten(Excel.Range range, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    if (cell.Value != null)
                    {
                        object val = cell.Value;
                        // Writing the read value back replaces each formula with its current
                        // result.
                        cell.Value = val;
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void Untranspose(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                var pattern = new System.Text.RegularExpressions.Regex(
                    @"^=\s*TRANSPOSE\((.+)\)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                foreach (Excel.Range cell in range.Cells)
                {
                    // A converted array no longer holds TRANSPOSE, so each array in the selection
                    // is converted once, whichever of its cells comes first.
                    string formula = cell.Formula as string;
                    if (string.IsNullOrEmpty(formula)) continue;
                    var m = pattern.Match(formula);
                    if (!m.Success) continue;

                    // An array formula's block starts at its top-left cell. A single-cell
                    // TRANSPOSE (a spilling one) starts at the cell itself.
                    object hasArrayObj = cell.HasArray;
                    bool isArray = hasArrayObj is bool && (bool)hasArrayObj;
                    Excel.Range block = isArray ? cell.CurrentArray : cell;
                    Excel.Range anchor = (Excel.Range)block.Cells[1, 1];
                    Excel.Worksheet ws = anchor.Worksheet;

                    Excel.Range source = _excelApp.Range[m.Groups[1].Value.Trim()];
                    int rows = source.Columns.Count;
                    int cols = source.Rows.Count;

                    // Links to another sheet carry its name.
                    string prefix = "";
                    if (source.Worksheet.Name != ws.Name)
                    {
                        prefix = "'" + source.Worksheet.Name.Replace("'", "''") + "'!";
                    }

                    // The cell at (r, c) of the transposed block shows source cell (c, r).
                    var links = new object[rows, cols];
                    for (int r = 1; r <= rows; r++)
                        for (int c = 1; c <= cols; c++)
                            links[r - 1, c - 1] = "=" + prefix + ((Excel.Range)source.Cells[c, r]).get_Address(false, false, Excel.XlReferenceStyle.xlA1);

                    // Part of an array cannot be changed, so the whole array is cleared first.
                    if (isArray)
                    {
                        block.ClearContents();
                    }
                    Excel.Range target = ws.Range[anchor, anchor.Cells[rows, cols]];
                    target.Formula = links;
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Wrap each formula in the range in redundant parentheses.
        /// "=A1+B1" → "=(A1+B1)"; "=(A1)" → "=A1".
        /// </summary>
        public void WrapParentheses(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                foreach (Excel.Range cell in range.Cells)
                {
                    // Errors are caught per cell, so one cell that refuses a formula write does
                    // not stop the rest of the range.
                    try
                    {
                        string original = cell.Formula as string;
                        if (string.IsNullOrEmpty(original) || !original.StartsWith("=")) continue;
                        string body = original.Substring(1);
                        if (body.Length == 0) continue;

                        // Running the command twice on "=A1+B1" gives "=(A1+B1)" and then "=A1+B1"
                        // again. The action is its own toggle.
                        if (IsSingleOuterParenGroup(body))
                        {
                            // Strip exactly ONE redundant outer pair.
                            cell.Formula = "=" + body.Substring(1, body.Length - 2);
                        }
                        else
                        {
                            cell.Formula = "=(" + body + ")";
                        }
                    }
                    catch (Exception)
                    {
                        // Skip per-cell failures (e.g., array cells)
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// True if body is exactly one outer parenthesized group with no extra top-level tokens
        /// (e.g., "(A1)" or "((A1+B1)*C1)" but not "(A1)+(B1)").
        /// Tracks string literal state to avoid mistaking parens inside strings.
        /// </summary>
        private static bool IsSingleOuterParenGroup(string body)
        {
            // Quick rejection: the body must start with "(" and end with ")" to be a candidate.
            if (body.Length < 2 || body[0] != '(' || body[body.Length - 1] != ')') return false;

            int depth = 0;
            bool inDouble = false;
            bool inSingle = false;
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c == '"' && !inSingle) { inDouble = !inDouble; continue; }
                if (c == '\'' && !inDouble) { inSingle = !inSingle; continue; }
                if (inDouble || inSingle) continue;

                // For "(A1)+(B1)" depth returns to 0 at index 3, before the last char, so the
                // result is false. For "((A1+B1)*C1)" depth reaches 0 only at the final ")", so
                // the result is true.
                if (c == '(') depth++;
                else if (c == ')')
                {
                    depth--;
                    // If depth hits 0 before the final char, the first ( closed early.
                    if (depth == 0 && i != body.Length - 1) return false;
                }
            }
            // Unbalanced text, such as an unclosed quote hiding a ")", returns false, so the
            // formula is wrapped rather than stripped.
            return depth == 0;
        }

        #endregion

        #region Selection Operations

        /// <summary>
        /// Hints go to Excel's status bar, not a dialog, so keyboard shortcuts never block. A
        /// failure to set the status bar is ignored.
        /// </summary>
        private void SetPasteHint(string message)
        {
            try { _excelApp.StatusBar = "Velrinex: " + message; } catch { }
        }

        /// <summary>
        /// CutCopyMode is nonzero only while Excel holds copied or cut cells, not when the
        /// clipboard holds text from another program. Any COM failure counts as no cells on the
        /// clipboard.
        /// </summary>
        private bool HasClipboardCells()
        {
            try { return (int)_excelApp.CutCopyMode != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Called from the app-level SheetSelectionChange handler: records the new
        /// selection so it can serve as the copy source when clipboard is consumed.
        /// Uses Windows clipboard sequence number to detect non-cut/copy clipboard changes.
        /// </summary>
        public void TrackSelectionForCopy(Excel.Range newSelection)
        {
            try
            {
                // A CutCopyMode of 0 means Excel shows no marching-ants copy, so any remembered
                // source is dropped.
                if ((int)_excelApp.CutCopyMode == 0)
                {
                    _copySource = null;
                }
                else
                {
                    // The Windows clipboard sequence number rises on every clipboard change. If it
                    // differs from the stored value, a new copy was made and the previous
                    // selection becomes the new source. If it is the same, the source stays fixed
                    // while the user moves around choosing a destination. When the call fails, seq
                    // stays 0.
                    uint seq = 0;
                    try { seq = GetClipboardSequenceNumber(); } catch { }
                    if (_copySource == null || seq != _copySourceSeq)
                    {
                        _copySource = _lastSelection;
                        _copySourceSeq = seq;
                    }
                }
            }
            catch { }
            finally
            {
                // Runs in finally, so the previous-selection record moves forward even when the
                // checks above throw.
                _lastSelection = newSelection;
            }
        }

        /// <summary>
        /// A stored Range can point to a sheet or workbook that has since been closed or deleted.
        /// Reading the sheet name through COM then throws, and the stale source is dropped.
        /// </summary>
        private bool ValidateCopySource()
        {
            if (_copySource == null) return false;
            // The discard variable only forces the COM call that tests whether the range is still
            // reachable.
            try { var _ = _copySource.Worksheet.Name; return true; }
            catch { _copySource = null; return false; }
        }

        /// <summary>Paste Insert (Ctrl+Alt+I) — insert the copied cells, shifting the destination down.</summary>
        public void PasteInsert(Excel.Range range)
        {
            if (range == null) return;
            try
            {
                if (!HasClipboardCells())
                {
                    SetPasteHint("copy cells first, then Paste Insert (Ctrl+Alt+I).");
                    return;
                }
                range.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
            }
            catch (Exception)
            {
                SetPasteHint("Paste Insert couldn't insert here (multi-area or protected ranges aren't supported).");
            }
        }

        /// <summary>
        /// Paste Number Formats (Ctrl+Alt+M). Replicates the source copy range's
        /// NumberFormat into a destination of the same shape; falls back to
        /// PasteSpecial formats when the copy source is not known.
        /// </summary>
        public void PasteNumberFormats(Excel.Range range)
        {
            if (range == null) return;
            try
            {
                // The exact path needs a reachable source so its shape and formats can be read.
                // When the source is unknown but Excel still shows a copy, the method falls back
                // to PasteSpecial below.
                if (HasClipboardCells() && ValidateCopySource())
                {
                    int rows = _copySource.Rows.Count;
                    int cols = _copySource.Columns.Count;
                    Excel.Worksheet ws = range.Worksheet;
                    int firstRow = range.Row;
                    int firstCol = range.Column;

                    // Resize the destination selection to match the source copy shape
                    // (mirrors Paste Exact).
                    dynamic destTopLeft = ws.Cells[firstRow, firstCol];
                    // Top-left of the selection plus the source size minus one. Example: a 2×3
                    // source at B2 gives B2:D3.
                    dynamic destBottomRight = ws.Cells[firstRow + rows - 1, firstCol + cols - 1];
                    dynamic destRange = ws.Range[destTopLeft, destBottomRight];

                    // NumberFormat comes back as a string only when every source cell shares one
                    // format. A mixed range returns a non-string value, and the cell-by-cell path
                    // below is taken.
                    string sourceFormat = _copySource.NumberFormat as string;
                    if (sourceFormat != null)
                    {
                        destRange.NumberFormat = sourceFormat;
                    }
                    else if ((long)rows * cols <= 4096L)
                    {
                        // Mixed/non-uniform number formats — replicate cell-by-cell.
                        // Capped at 4,096 cells so huge regions can't hang on interop round-trips.
                        for (int r = 1; r <= rows; r++)
                        {
                            for (int c = 1; c <= cols; c++)
                            {
                                try
                                {
                                    // Explicit cast — destRange is dynamic.
                                    Excel.Range dest = (Excel.Range)destRange.Cells[r, c];
                                    // Source and destination are indexed by the same (r, c), so
                                    // the formats keep their relative positions.
                                    dest.NumberFormat = _copySource.Cells[r, c].NumberFormat;
                                }
                                catch { }
                            }
                        }
                    }
                    // else: region too large and mixed — leave formats untouched.
                    return;
                }

                // Reached only when the source cannot be found. xlPasteFormats also brings fonts,
                // fills and borders, not just number formats.
                if (HasClipboardCells())
                {
                    // Include blanks; no operation.
                    range.PasteSpecial(Excel.XlPasteType.xlPasteFormats,
                        Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                        false, false);
                    return;
                }
                SetPasteHint("copy cells first, then Paste Number Formats (Ctrl+Alt+M).");
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>Paste Links (Ctrl+Alt+L) — equals-link destination to source.</summary>
        public void PasteLinks(Excel.Range range, Velrinex.Core.ColorPalette.ColorPaletteManager palette)
        {
            if (range == null) return;
            try
            {
                if (!HasClipboardCells())
                {
                    SetPasteHint("copy cells first, then Paste Links (Ctrl+Alt+L).");
                    return;
                }

                range.Select();
                // Paste with Link=true pastes references to the copied cells. Excel needs a
                // selected destination for that form, so Select comes first.
                range.Worksheet.Paste(Type.Missing, true);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Paste Exact — pastes formulas without reference adjustment.
        /// Writes the source formula text unchanged into a destination of the same
        /// shape, anchored at the selection's top-left cell.
        /// </summary>
        public void PasteExact(Excel.Range range)
        {
            if (range == null) return;
            try
            {
                // Both checks are needed. Excel must still show a copy, and the remembered source
                // must still be reachable. Otherwise there is no source whose formula text can be
                // read.
                if (!HasClipboardCells() || !ValidateCopySource())
                {
                    SetPasteHint("copy a range, then Paste Exact (Ctrl+Alt+E) to keep references unchanged.");
                    return;
                }

                int rows = _copySource.Rows.Count;
                int cols = _copySource.Columns.Count;

                // Size cap to prevent runaway materialization
                if ((long)rows * cols > 50000L)
                {
                    SetPasteHint("selection too large for Paste Exact (max 50,000 cells).");
                    return;
                }

                Excel.Worksheet ws = range.Worksheet;
                int firstRow = range.Row;
                int firstCol = range.Column;

                // The destination is always the source's shape, anchored at the top-left of the
                // selection. The size of the selection is ignored. Example: a 3×2 source pasted at
                // C5 writes C5:D7.
                dynamic destTopLeft = ws.Cells[firstRow, firstCol];
                dynamic destBottomRight = ws.Cells[firstRow + rows - 1, firstCol + cols - 1];
                dynamic destRange = ws.Range[destTopLeft, destBottomRight];

                // Formula returns the text exactly as written. Writing that text back without R1C1
                // conversion is what keeps references from shifting.
                var sourceFormulas = _copySource.Formula;

                // A single cell's Formula is a string, not an array, so it is written directly.
                if (rows == 1 && cols == 1)
                {
                    destRange.Formula = sourceFormulas;
                }
                else
                {
                    // Excel returns multi-cell values as a 1-based object[,]. It is copied into a
                    // 0-based array of the same size for writing.
                    var sourceArr = sourceFormulas as object[,];
                    // If the Formula is not an array, nothing is pasted and no hint is shown.
                    if (sourceArr != null)
                    {
                        var writeArr = new object[rows, cols];
                        for (int r = 1; r <= rows; r++)
                            for (int c = 1; c <= cols; c++)
                                writeArr[r - 1, c - 1] = sourceArr[r, c];

                        try
                        {
                            // Use the destination range (shape-synced above) — writing to
                            // _copySource would stamp the formulas back into the COPY area.
                            destRange.Formula = writeArr;
                        }
                        catch
                        {
                            // Array-formula cells can throw — fall back to per-cell Formula writes
                            for (int r = 1; r <= rows; r++)
                                for (int c = 1; c <= cols; c++)
                                {
                                    // Per-cell writes skip cells that refuse a value, such as
                                    // parts of an array formula, and keep filling the rest.
                                    try { destRange.Cells[r, c].Formula = writeArr[r - 1, c - 1]; }
                                    catch { }
                                }
                        }
                    }
                }
            }
            catch (Exception)
            {
                SetPasteHint("Paste Exact failed — re-copy the source range and try again.");
            }
        }

        /// <summary>Paste Duplicate (Ctrl+Alt+D) — Excel Paste.</summary>
        public void PasteDuplicate(Excel.Range range)
        {
            if (range == null) return;
            try
            {
                if (!HasClipboardCells())
                {
                    SetPasteHint("copy cells first, then Paste Duplicate (Ctrl+Alt+D).");
                    return;
                }
                // The target sits at the given range.
                range.Worksheet.Paste(range, Type.Missing);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Paste Transpose — same as Excel Transpose: paste swapping rows and columns.
        /// </summary>
        public void PasteTranspose(Excel.Range range)
        {
            if (range == null) return;
            try
            {
                // Pastes into the current Excel selection, not into the range argument.
                _excelApp.Selection.PasteSpecial(Transpose: true);
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        #endregion

        #region View Operations (continued)

        public void ZoomIn()
        {
            try
            {
                Excel.Window window = _excelApp.ActiveWindow;
                // Excel accepts zoom between 10 and 400. Steps past either limit throw and are
                // ignored.
                window.Zoom += 10;
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void ZoomOut()
        {
            try
            {
                Excel.Window window = _excelApp.ActiveWindow;
                window.Zoom -= 10;
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void HidePageBreaks()
        {
            try
            {
                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;
                // The same per-sheet setting Prepare to Share turns off.
                new PrepareToShareService(_excelApp).HidePageBreaks(wb);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void SmartPrintArea(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // The address is absolute, such as "$A$1:$D$20". It is set on the active sheet.
                _excelApp.ActiveSheet.PageSetup.PrintArea = range.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Navigation Operations

        /// <summary>
        /// Get qualified cell address (e.g., "'Sheet 1'!C5").
        /// </summary>
        private string GetQualifiedAddress(Excel.Range range)
        {
            string cell = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            string sheet = range.Worksheet.Name;
            // Quote sheet name if it contains spaces or special characters
            if (sheet.Contains(" ") || sheet.Contains("'") || sheet.Contains("!"))
            {
                sheet = "'" + sheet.Replace("'", "''") + "'";
            }
            return sheet + "!" + cell;
        }

        /// <summary>
        /// Get current active cell with sheet name.
        /// </summary>
        private string GetCurrentQualifiedAddress()
        {
            Excel.Range active = _excelApp.ActiveCell;
            return GetQualifiedAddress(active);
        }

        /// <summary>
        /// Navigate to a watch list entry (switch sheet + select cell).
        /// </summary>
        private void NavigateToWatch(string qualifiedAddress)
        {
            // Split into sheet name and cell address
            int bangIdx = qualifiedAddress.LastIndexOf('!');
            if (bangIdx < 0) return;

            string sheetName = qualifiedAddress.Substring(0, bangIdx);
            string cellAddress = qualifiedAddress.Substring(bangIdx + 1);

            // Remove quotes if present
            if (sheetName.StartsWith("'") && sheetName.EndsWith("'"))
            {
                // Reverses the quoting done in GetQualifiedAddress by removing the outer quotes
                // and turning "''" back into "'".
                sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
            }

            // Switch to the sheet
            Excel.Workbook wb = _excelApp.ActiveWorkbook;
            if (wb == null) return;

            Excel.Worksheet targetSheet = null;
            try
            {
                targetSheet = wb.Sheets[sheetName] as Excel.Worksheet;
            }
            catch { }

            // A sheet that was renamed, deleted or is not a worksheet ends navigation silently.
            // The entry stays in the list.
            if (targetSheet == null) return;

            // The sheet must be active before Select. Selecting a range on an inactive sheet
            // throws.
            targetSheet.Activate();
            targetSheet.Range[cellAddress].Select();
        }

        /// <summary>
        /// Add current selection to watch list.
        /// </summary>
        public void AddWatch(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                string qualifiedAddress = GetQualifiedAddress(range);
                
                // Avoid duplicates
                if (!_watchList.Contains(qualifiedAddress))
                {
                    _watchList.Add(qualifiedAddress);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Navigate to next watch list entry (wraps around), including sheet switching.
        /// </summary>
        public void NextWatch()
        {
            try
            {
                if (_watchList.Count == 0) return;

                // The active cell is turned into the same qualified form used when storing, so
                // IndexOf can find it.
                string current = GetCurrentQualifiedAddress();
                int idx = _watchList.IndexOf(current);
                // When the active cell is not in the list, IndexOf returns -1, so Next goes to
                // entry 0.
                int nextIdx = (idx + 1) % _watchList.Count;

                NavigateToWatch(_watchList[nextIdx]);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Navigate to previous watch list entry (wraps around), including sheet switching.
        /// </summary>
        public void PreviousWatch()
        {
            try
            {
                if (_watchList.Count == 0) return;

                string current = GetCurrentQualifiedAddress();
                int idx = _watchList.IndexOf(current);
                // When the active cell is not in the list, idx is -1. (-1 - 1 + n) % n gives n-2,
                // the second-to-last entry. With one entry it gives 0.
                int prevIdx = (idx - 1 + _watchList.Count) % _watchList.Count;

                NavigateToWatch(_watchList[prevIdx]);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Remove current selection from watch list.
        /// </summary>
        public void RemoveWatch(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                string qualifiedAddress = GetQualifiedAddress(range);
                // List.Remove deletes the first match only. That is enough because AddWatch never
                // stores duplicates.
                _watchList.Remove(qualifiedAddress);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Activate the first workbook tab.</summary>
        public void GoToFirstSheet()
        {
            try
            {
                _excelApp.Sheets[1].Activate();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Activate the last workbook tab.</summary>
        public void GoToLastSheet()
        {
            try
            {
                int count = _excelApp.Sheets.Count;
                _excelApp.Sheets[count].Activate();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Activate the next tab by position, wrapping from the last to the first.</summary>
        public void NextSheetLoop()
        {
            try
            {
                // Sheet Index is 1-based. (current % count) + 1 turns the last index into 1.
                // Example with 4 sheets: 4 goes to 1, and 2 goes to 3.
                int current = ((Excel.Worksheet)_excelApp.ActiveSheet).Index;
                int count = _excelApp.Sheets.Count;
                // A zero count would make the modulus throw, and the catch would swallow it.
                int next = (current % count) + 1;
                _excelApp.Sheets[next].Activate();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Activate the previous tab by position, wrapping from the first to the last.</summary>
        public void PreviousSheetLoop()
        {
            try
            {
                int current = ((Excel.Worksheet)_excelApp.ActiveSheet).Index;
                int count = _excelApp.Sheets.Count;
                // The index is shifted to 0-based, stepped back with count added to avoid a
                // negative remainder, and then shifted to 1-based again. With 4 sheets: 1 gives
                // (-1+4)%4+1 = 4, and 3 gives 2.
                int prev = ((current - 2 + count) % count) + 1;
                _excelApp.Sheets[prev].Activate();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Let the user pick a sheet by name and activate it.</summary>
        public void ShowActivateSheetDialog()
        {
            try
            {
                List<string> sheets = new List<string>();
                foreach (Excel.Worksheet ws in _excelApp.ActiveWorkbook.Sheets)
                {
                    sheets.Add(ws.Name);
                }

                if (sheets.Count == 0) return;

                using (var dialog = new ActivateSheetDialog(sheets))
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedSheet))
                    {
                        _excelApp.ActiveWorkbook.Sheets[dialog.SelectedSheet].Activate();
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Sheet Operations

        /// <summary>Move the ACTIVE sheet one position left.</summary>
        public void MoveSheetLeft()
        {
            try
            {
                Excel.Worksheet current = _excelApp.ActiveSheet as Excel.Worksheet;
                int idx = current.Index;
                if (idx > 1)
                {
                    Excel.Worksheet prev = _excelApp.Sheets[idx - 1] as Excel.Worksheet;
                    current.Move(Before: prev);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>Move the ACTIVE sheet one position right.</summary>
        public void MoveSheetRight()
        {
            try
            {
                Excel.Worksheet current = _excelApp.ActiveSheet as Excel.Worksheet;
                int idx = current.Index;
                int count = _excelApp.Sheets.Count;
                if (idx < count)
                {
                    Excel.Worksheet next = _excelApp.Sheets[idx + 1] as Excel.Worksheet;
                    current.Move(After: next);
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Selection Operations (continued)

        public void GoToMin(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Starting at MaxValue means any parsed number replaces it. The strict "<" keeps
                // the first cell on ties.
                double minValue = double.MaxValue;
                Excel.Range minCell = null;

                foreach (Excel.Range cell in range.Cells)
                {
                    double value = 0;
                    // Text that parses as a number also counts. Empty and non-numeric cells are
                    // skipped.
                    if (cell.Value != null && double.TryParse(cell.Value.ToString(), out value))
                    {
                        if (value < minValue)
                        {
                            minValue = value;
                            minCell = cell;
                        }
                    }
                }

                if (minCell != null)
                {
                    minCell.Select();
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void GoToMax(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // MinValue start and a strict ">" make the first maximum win on ties.
                double maxValue = double.MinValue;
                Excel.Range maxCell = null;

                foreach (Excel.Range cell in range.Cells)
                {
                    double value = 0;
                    if (cell.Value != null && double.TryParse(cell.Value.ToString(), out value))
                    {
                        if (value > maxValue)
                        {
                            maxValue = value;
                            maxCell = cell;
                        }
                    }
                }

                if (maxCell != null)
                {
                    maxCell.Select();
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void JumpToMeaningfulCell(string direction)
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                Excel.Range current = _excelApp.ActiveCell;
                if (current == null) return;

                // Capture current cell semantic state
                object hasFormulaObj = current.HasFormula;
                bool currIsFormula = hasFormulaObj is bool && (bool)hasFormulaObj;
                string currFormulaPattern = GetFormulaPattern(current);
                string currNumFormat = SafeGetNumberFormat(current);
                string currValueType = GetValueType(current);
                int currFontColor = SafeGetFontColor(current);

                // Direction vectors
                int dRow = 0, dCol = 0;
                switch (direction)
                {
                    case "Right": dCol = 1; break;
                    case "Left": dCol = -1; break;
                    case "Down": dRow = 1; break;
                    case "Up": dRow = -1; break;
                    default: return;
                }

                int row = current.Row;
                int col = current.Column;
                Excel.Range lastNonEmpty = null;

                // At most 1000 steps are taken, so a long uniform run stops without leaving the
                // edge of the used data.
                for (int i = 0; i < 1000; i++)
                {
                    row += dRow;
                    col += dCol;

                    // Rows.Count and Columns.Count give the sheet's limits, so the walk stops at
                    // the edge.
                    if (row < 1 || col < 1 || row > ws.Rows.Count || col > ws.Columns.Count)
                        break;

                    Excel.Range cell = ws.Cells[row, col] as Excel.Range;
                    if (cell == null) break;

                    // Check non-empty for fallback
                    object val = cell.Value2;
                    if (val != null && val.ToString() != "")
                    {
                        lastNonEmpty = cell;
                    }

                    // Compute cell semantic state
                    object cellHasFormulaObj = cell.HasFormula;
                    bool cellIsFormula = cellHasFormulaObj is bool && (bool)cellHasFormulaObj;
                    string cellFormulaPattern = GetFormulaPattern(cell);
                    string cellNumFormat = SafeGetNumberFormat(cell);
                    string cellValueType = GetValueType(cell);
                    int cellFontColor = SafeGetFontColor(cell);

                    // Check if differs from current in ANY semantic dimension
                    bool isMeaningful = false;
                    // A cell counts as meaningful on the first difference found. The checks, in
                    // order, are: formula or not, R1C1 formula text, number format, value type,
                    // font colour.
                    if (currIsFormula != cellIsFormula)
                        isMeaningful = true;
                    else if (currIsFormula && cellIsFormula && currFormulaPattern != cellFormulaPattern)
                        isMeaningful = true;
                    else if (currNumFormat != cellNumFormat)
                        isMeaningful = true;
                    else if (currValueType != cellValueType)
                        isMeaningful = true;
                    else if (currFontColor != cellFontColor)
                        isMeaningful = true;

                    if (isMeaningful)
                    {
                        cell.Select();
                        return;
                    }
                }

                // Fallback: go to last non-empty cell if nothing different found
                if (lastNonEmpty != null)
                {
                    lastNonEmpty.Select();
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Extract R1C1-style formula pattern for a cell.
        /// Returns empty string if cell has no formula.
        /// </summary>
        private static string GetFormulaPattern(Excel.Range cell)
        {
            try
            {
                object hasFormulaObj = cell.HasFormula;
                if (hasFormulaObj is bool && (bool)hasFormulaObj)
                {
                    string formulaR1C1 = cell.FormulaR1C1 as string;
                    return formulaR1C1 ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Safely extract number format string from a cell. Handles COM exceptions.
        /// </summary>
        private static string SafeGetNumberFormat(Excel.Range cell)
        {
            try
            {
                // A mixed range returns a non-string, which is turned into text. Null or a COM
                // error gives "General".
                return (cell.NumberFormat as object)?.ToString() ?? "General";
            }
            catch { return "General"; }
        }

        /// <summary>
        /// Classify the runtime type of a cell's value.
        /// </summary>
        private static string GetValueType(Excel.Range cell)
        {
            try
            {
                object val = cell.Value2;
                if (val == null) return "blank";
                // Value2 returns numbers and dates as double. The int case covers other callers
                // that may hand back ints.
                if (val is double) return "number";
                if (val is string) return "text";
                if (val is bool) return "bool";
                if (val is int) return "number";
                return val.GetType().Name;
            }
            catch { return "error"; }
        }

        /// <summary>
        /// Safely extract font color from a cell. Returns 0 if inaccessible.
        /// </summary>
        private static int SafeGetFontColor(Excel.Range cell)
        {
            try
            {
                // Font colour is an OLE BGR integer. On failure 0 is returned, which is the same
                // as black, so a failed read compares equal to black text.
                return (int)cell.Font.Color;
            }
            catch { return 0; }
        }

        #endregion

        #region Row/Column Operations

        public void CycleRowHeight(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Each press moves the rows to the next listed height above the first row's current
                // one; from the tallest (or a mixed selection, read as 0) it wraps to the first.
                double[] heights = { 10, 15, 20, 30 };
                object current = range.RowHeight;
                double height = current == null ? 0 : Convert.ToDouble(current);
                double next = heights[0];
                foreach (double h in heights)
                {
                    if (h > height + 0.01) { next = h; break; }
                }
                range.EntireRow.RowHeight = next;
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void CycleColumnWidth(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Same stepping as CycleRowHeight, over column widths (8.43 is Excel's default).
                double[] widths = { 2, 8.43, 12, 20, 30 };
                object current = range.ColumnWidth;
                double width = current == null ? 0 : Convert.ToDouble(current);
                double next = widths[0];
                foreach (double w in widths)
                {
                    if (w > width + 0.01) { next = w; break; }
                }
                range.EntireColumn.ColumnWidth = next;
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void ExpandAllGroups(string dimension)
        {
            try
            {
                // dimension is "Rows" or "Columns"; 8 shows every outline level and 0 leaves the
                // other dimension as it is.
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                if (dimension == "Columns")
                    ws.Outline.ShowLevels(0, 8);
                else
                    ws.Outline.ShowLevels(8, 0);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void CollapseAllGroups(string dimension)
        {
            try
            {
                // Level 1 shows only the ungrouped rows or columns, hiding every group.
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                if (dimension == "Columns")
                    ws.Outline.ShowLevels(0, 1);
                else
                    ws.Outline.ShowLevels(1, 0);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void ProperHide()
        {
            try
            {
                // Each run of hidden, ungrouped rows (then columns) in the used range is grouped. The
                // rows stay hidden, so the new group shows collapsed and can be opened again from
                // the outline buttons.
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                Excel.Range used = ws.UsedRange;
                int lastRow = used.Row + used.Rows.Count - 1;
                int lastCol = used.Column + used.Columns.Count - 1;

                foreach (bool columns in new[] { false, true })
                {
                    int last = columns ? lastCol : lastRow;
                    int runStart = 0;
                    for (int i = 1; i <= last + 1; i++)
                    {
                        bool hiddenLine = false;
                        if (i <= last)
                        {
                            Excel.Range line = columns ? (Excel.Range)ws.Columns[i] : (Excel.Range)ws.Rows[i];
                            hiddenLine = (bool)line.Hidden && Convert.ToInt32(line.OutlineLevel) == 1;
                        }
                        if (hiddenLine && runStart == 0) runStart = i;
                        if (!hiddenLine && runStart > 0)
                        {
                            Excel.Range run = columns
                                ? ws.Range[ws.Cells[1, runStart], ws.Cells[1, i - 1]].EntireColumn
                                : ws.Range[ws.Cells[runStart, 1], ws.Cells[i - 1, 1]].EntireRow;
                            run.Group();
                            run.Hidden = true;
                            runStart = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        // Captured by CopyRowColumnInfo for PasteRowColumnInfo: { size, hidden, outline level } per line.
        private List<object[]> _copiedRowInfo;
        private List<object[]> _copiedColumnInfo;

        public void CopyRowColumnInfo(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // Captures height, hidden state and outline level of each row, and width, hidden
                // state and outline level of each column. Whole columns keep no row list and whole
                // rows no column list: a million lines would be read over COM.
                Excel.Worksheet ws = range.Worksheet;
                _copiedRowInfo = new List<object[]>();
                _copiedColumnInfo = new List<object[]>();
                if (range.Rows.Count < ws.Rows.Count)
                {
                    foreach (Excel.Range row in range.Rows)
                        _copiedRowInfo.Add(new object[] { row.RowHeight, row.EntireRow.Hidden, row.EntireRow.OutlineLevel });
                }
                if (range.Columns.Count < ws.Columns.Count)
                {
                    foreach (Excel.Range col in range.Columns)
                        _copiedColumnInfo.Add(new object[] { col.ColumnWidth, col.EntireColumn.Hidden, col.EntireColumn.OutlineLevel });
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void PasteRowColumnInfo(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // The captured rows (columns) are laid over the selection in turn, repeating when the
                // selection is longer, as pasting formats does.
                if (_copiedRowInfo == null) return;
                Excel.Worksheet ws = range.Worksheet;
                if (_copiedRowInfo.Count > 0 && range.Rows.Count < ws.Rows.Count)
                {
                    int i = 0;
                    foreach (Excel.Range row in range.Rows)
                    {
                        object[] info = _copiedRowInfo[i++ % _copiedRowInfo.Count];
                        Excel.Range line = row.EntireRow;
                        // A hidden row reads 0 high, so its height is left as it is.
                        if (!(bool)info[1]) line.RowHeight = info[0];
                        line.OutlineLevel = info[2];
                        line.Hidden = info[1];
                    }
                }
                if (_copiedColumnInfo.Count > 0 && range.Columns.Count < ws.Columns.Count)
                {
                    int i = 0;
                    foreach (Excel.Range col in range.Columns)
                    {
                        object[] info = _copiedColumnInfo[i++ % _copiedColumnInfo.Count];
                        Excel.Range line = col.EntireColumn;
                        line.ColumnWidth = info[0];
                        line.OutlineLevel = info[2];
                        line.Hidden = info[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Workbook Operations (continued)

        public void QuickSave()
        {
            try
            {
                _excelApp.ActiveWorkbook.Save();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void QuickSaveAll()
        {
            try
            {
                // Each open workbook is saved in turn. The first failure stops the rest.
                foreach (Excel.Workbook wb in _excelApp.Workbooks)
                {
                    wb.Save();
                }
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void QuickSaveAs()
        {
            try
            {
                // Asks for the new name (starting from the current one) and saves under it; the
                // open workbook becomes the new file, as with QuickSaveUp. Cancel returns false.
                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;
                object fileName = _excelApp.GetSaveAsFilename(wb.FullName);
                if (!(fileName is string path)) return;
                wb.SaveAs(
                    path,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        public void ReopenWorkbook()
        {
            try
            {
                // Closes the active workbook and opens its file again, dropping what was not saved
                // (Excel asks to save first). A workbook never saved has no file and stays open.
                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                if (wb == null || string.IsNullOrEmpty(wb.Path)) return;
                string path = wb.FullName;
                wb.Close();
                _excelApp.Workbooks.Open(path);
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion

        #region Comment Operations

        public void DeleteCommentsAndNotes(Excel.Range range)
        {
            if (range == null) return;

            try
            {
                // ClearComments removes every note in the range, including the hidden ones
                // SoftDisable uses to keep originals.
                range.ClearComments();
            }
            catch (Exception ex)
            {
                // Silently fail
            }
        }

        #endregion
    }
}
