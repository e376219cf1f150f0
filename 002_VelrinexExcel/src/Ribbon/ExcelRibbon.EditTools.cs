using System;
using Microsoft.Office.Core;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Edit tools, paste specials, view and print, watch cells, sheet and cell navigation: each
    /// callback forwards to PowerToolsService.
    /// </summary>
    public partial class ExcelRibbon
    {
        /// <summary>Fills the first selected cell right across the run of filled cells beside it.</summary>
        public void FastFillRight_Click(IRibbonControl control)
        {
            try { PowerTools.FastFillRight(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Fills the first selected cell down the run of filled cells below it.</summary>
        public void FastFillDown_Click(IRibbonControl control)
        {
            try { PowerTools.FastFillDown(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Negates the selected numbers and formulas.</summary>
        public void FlipSign_Click(IRibbonControl control)
        {
            try { PowerTools.FlipSign(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Sets the selected cells to zero, keeping their contents in a hidden note.</summary>
        public void SoftDisable_Click(IRibbonControl control)
        {
            try { PowerTools.SoftDisable(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Sets the selected cells to zero and marks them disabled.</summary>
        public void HardDisable_Click(IRibbonControl control)
        {
            try { PowerTools.HardDisable(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Wraps the selected formulas in IFERROR.</summary>
        public void ErrorWrap_Click(IRibbonControl control)
        {
            try { PowerTools.ErrorWrap(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Notes each selected formula on its cell.</summary>
        public void CommentFormula_Click(IRibbonControl control)
        {
            try { PowerTools.CommentFormula(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Removes extra spaces and non-printable characters from the selected text.</summary>
        public void CleanCells_Click(IRibbonControl control)
        {
            try { PowerTools.CleanCells(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Cycles the selected formulas' references through absolute and relative.</summary>
        public void AnchorFormulaCycle_Click(IRibbonControl control)
        {
            try { PowerTools.AnchorFormulaCycle(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Replaces the selected formulas with their values.</summary>
        public void Flatten_Click(IRibbonControl control)
        {
            try { PowerTools.Flatten(SelectedRange, Globals.ThisAddIn?.ColorPalette); } catch (Exception) { }
        }

        /// <summary>Replaces a TRANSPOSE array with direct links to its source cells.</summary>
        public void Untranspose_Click(IRibbonControl control)
        {
            try { PowerTools.Untranspose(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Wraps the selected formulas in parentheses, or unwraps them.</summary>
        public void WrapParentheses_Click(IRibbonControl control)
        {
            try { PowerTools.WrapParentheses(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Inserts the copied cells at the selection, shifting it down.</summary>
        public void PasteInsert_Click(IRibbonControl control)
        {
            try { PowerTools.PasteInsert(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Pastes the copied cells' number formats.</summary>
        public void PasteNumberFormats_Click(IRibbonControl control)
        {
            try { PowerTools.PasteNumberFormats(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Pastes links to the copied cells.</summary>
        public void PasteLinks_Click(IRibbonControl control)
        {
            try { PowerTools.PasteLinks(SelectedRange, Globals.ThisAddIn?.ColorPalette); } catch (Exception) { }
        }

        /// <summary>Pastes the copied formulas without moving their references.</summary>
        public void PasteExact_Click(IRibbonControl control)
        {
            try { PowerTools.PasteExact(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Pastes the copied cells.</summary>
        public void PasteDuplicate_Click(IRibbonControl control)
        {
            try { PowerTools.PasteDuplicate(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Pastes the copied cells with rows and columns swapped.</summary>
        public void PasteTranspose_Click(IRibbonControl control)
        {
            try { PowerTools.PasteTranspose(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Hides or shows the formula bar, status bar and headings.</summary>
        public void MaximizeView_Click(IRibbonControl control)
        {
            try { PowerTools.MaximizeView(); } catch (Exception) { }
        }

        /// <summary>Hides or shows the active window's gridlines.</summary>
        public void ToggleGridlines_Click(IRibbonControl control)
        {
            try { PowerTools.ToggleGridlines(); } catch (Exception) { }
        }

        /// <summary>Zooms the active window in a step.</summary>
        public void ZoomIn_Click(IRibbonControl control)
        {
            try { PowerTools.ZoomIn(); } catch (Exception) { }
        }

        /// <summary>Zooms the active window out a step.</summary>
        public void ZoomOut_Click(IRibbonControl control)
        {
            try { PowerTools.ZoomOut(); } catch (Exception) { }
        }

        /// <summary>Hides the page breaks of the active workbook's sheets.</summary>
        public void HidePageBreaks_Click(IRibbonControl control)
        {
            try { PowerTools.HidePageBreaks(); } catch (Exception) { }
        }

        /// <summary>Sets the print area to the selection.</summary>
        public void SmartPrintArea_Click(IRibbonControl control)
        {
            try { PowerTools.SmartPrintArea(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Adds the selection to the watch list.</summary>
        public void AddWatch_Click(IRibbonControl control)
        {
            try { PowerTools.AddWatch(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Goes to the next watched cell.</summary>
        public void NextWatch_Click(IRibbonControl control)
        {
            try { PowerTools.NextWatch(); } catch (Exception) { }
        }

        /// <summary>Goes to the previous watched cell.</summary>
        public void PreviousWatch_Click(IRibbonControl control)
        {
            try { PowerTools.PreviousWatch(); } catch (Exception) { }
        }

        /// <summary>Removes the selection from the watch list.</summary>
        public void RemoveWatch_Click(IRibbonControl control)
        {
            try { PowerTools.RemoveWatch(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Activates the first sheet.</summary>
        public void FirstSheet_Click(IRibbonControl control)
        {
            try { PowerTools.GoToFirstSheet(); } catch (Exception) { }
        }

        /// <summary>Activates the last sheet.</summary>
        public void LastSheet_Click(IRibbonControl control)
        {
            try { PowerTools.GoToLastSheet(); } catch (Exception) { }
        }

        /// <summary>Activates the next sheet, wrapping round.</summary>
        public void NextSheetLoop_Click(IRibbonControl control)
        {
            try { PowerTools.NextSheetLoop(); } catch (Exception) { }
        }

        /// <summary>Activates the previous sheet, wrapping round.</summary>
        public void PreviousSheetLoop_Click(IRibbonControl control)
        {
            try { PowerTools.PreviousSheetLoop(); } catch (Exception) { }
        }

        /// <summary>Lets the user pick a sheet to activate.</summary>
        public void ActivateSheet_Click(IRibbonControl control)
        {
            try { PowerTools.ShowActivateSheetDialog(); } catch (Exception) { }
        }

        /// <summary>Moves the active sheet one place left.</summary>
        public void MoveSheetLeft_Click(IRibbonControl control)
        {
            try { PowerTools.MoveSheetLeft(); } catch (Exception) { }
        }

        /// <summary>Moves the active sheet one place right.</summary>
        public void MoveSheetRight_Click(IRibbonControl control)
        {
            try { PowerTools.MoveSheetRight(); } catch (Exception) { }
        }

        /// <summary>Selects the smallest number in the selection.</summary>
        public void GoToMin_Click(IRibbonControl control)
        {
            try { PowerTools.GoToMin(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Selects the largest number in the selection.</summary>
        public void GoToMax_Click(IRibbonControl control)
        {
            try { PowerTools.GoToMax(SelectedRange); } catch (Exception) { }
        }

        /// <summary>Moves right to the next cell that differs from the active one.</summary>
        public void JumpRight_Click(IRibbonControl control)
        {
            try { PowerTools.JumpToMeaningfulCell("Right"); } catch (Exception) { }
        }

        /// <summary>Moves left to the next cell that differs from the active one.</summary>
        public void JumpLeft_Click(IRibbonControl control)
        {
            try { PowerTools.JumpToMeaningfulCell("Left"); } catch (Exception) { }
        }

        /// <summary>Moves down to the next cell that differs from the active one.</summary>
        public void JumpDown_Click(IRibbonControl control)
        {
            try { PowerTools.JumpToMeaningfulCell("Down"); } catch (Exception) { }
        }

        /// <summary>Moves up to the next cell that differs from the active one.</summary>
        public void JumpUp_Click(IRibbonControl control)
        {
            try { PowerTools.JumpToMeaningfulCell("Up"); } catch (Exception) { }
        }
    }
}
