// PENDING SCAFFOLD (integration branch only, never lands): members of group EditTools (J7, J8, J9, J10, J11, J12) not written yet.
// Move each member into the real ExcelRibbon.EditTools.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void FastFillRight_Click(IRibbonControl control) => throw new NotImplementedException("FastFillRight_Click");
        public void FastFillDown_Click(IRibbonControl control) => throw new NotImplementedException("FastFillDown_Click");
        public void FlipSign_Click(IRibbonControl control) => throw new NotImplementedException("FlipSign_Click");
        public void SoftDisable_Click(IRibbonControl control) => throw new NotImplementedException("SoftDisable_Click");
        public void HardDisable_Click(IRibbonControl control) => throw new NotImplementedException("HardDisable_Click");
        public void ErrorWrap_Click(IRibbonControl control) => throw new NotImplementedException("ErrorWrap_Click");
        public void CommentFormula_Click(IRibbonControl control) => throw new NotImplementedException("CommentFormula_Click");
        public void CleanCells_Click(IRibbonControl control) => throw new NotImplementedException("CleanCells_Click");
        public void AnchorFormulaCycle_Click(IRibbonControl control) => throw new NotImplementedException("AnchorFormulaCycle_Click");
        public void Flatten_Click(IRibbonControl control) => throw new NotImplementedException("Flatten_Click");
        public void Untranspose_Click(IRibbonControl control) => throw new NotImplementedException("Untranspose_Click");
        public void WrapParentheses_Click(IRibbonControl control) => throw new NotImplementedException("WrapParentheses_Click");
        public void PasteInsert_Click(IRibbonControl control) => throw new NotImplementedException("PasteInsert_Click");
        public void PasteNumberFormats_Click(IRibbonControl control) => throw new NotImplementedException("PasteNumberFormats_Click");
        public void PasteLinks_Click(IRibbonControl control) => throw new NotImplementedException("PasteLinks_Click");
        public void PasteExact_Click(IRibbonControl control) => throw new NotImplementedException("PasteExact_Click");
        public void PasteDuplicate_Click(IRibbonControl control) => throw new NotImplementedException("PasteDuplicate_Click");
        public void PasteTranspose_Click(IRibbonControl control) => throw new NotImplementedException("PasteTranspose_Click");
        public void MaximizeView_Click(IRibbonControl control) => throw new NotImplementedException("MaximizeView_Click");
        public void ToggleGridlines_Click(IRibbonControl control) => throw new NotImplementedException("ToggleGridlines_Click");
        public void ZoomIn_Click(IRibbonControl control) => throw new NotImplementedException("ZoomIn_Click");
        public void ZoomOut_Click(IRibbonControl control) => throw new NotImplementedException("ZoomOut_Click");
        public void HidePageBreaks_Click(IRibbonControl control) => throw new NotImplementedException("HidePageBreaks_Click");
        public void SmartPrintArea_Click(IRibbonControl control) => throw new NotImplementedException("SmartPrintArea_Click");
        public void AddWatch_Click(IRibbonControl control) => throw new NotImplementedException("AddWatch_Click");
        public void NextWatch_Click(IRibbonControl control) => throw new NotImplementedException("NextWatch_Click");
        public void PreviousWatch_Click(IRibbonControl control) => throw new NotImplementedException("PreviousWatch_Click");
        public void RemoveWatch_Click(IRibbonControl control) => throw new NotImplementedException("RemoveWatch_Click");
        public void FirstSheet_Click(IRibbonControl control) => throw new NotImplementedException("FirstSheet_Click");
        public void LastSheet_Click(IRibbonControl control) => throw new NotImplementedException("LastSheet_Click");
        public void NextSheetLoop_Click(IRibbonControl control) => throw new NotImplementedException("NextSheetLoop_Click");
        public void PreviousSheetLoop_Click(IRibbonControl control) => throw new NotImplementedException("PreviousSheetLoop_Click");
        public void ActivateSheet_Click(IRibbonControl control) => throw new NotImplementedException("ActivateSheet_Click");
        public void MoveSheetLeft_Click(IRibbonControl control) => throw new NotImplementedException("MoveSheetLeft_Click");
        public void MoveSheetRight_Click(IRibbonControl control) => throw new NotImplementedException("MoveSheetRight_Click");
        public void GoToMin_Click(IRibbonControl control) => throw new NotImplementedException("GoToMin_Click");
        public void GoToMax_Click(IRibbonControl control) => throw new NotImplementedException("GoToMax_Click");
        public void JumpRight_Click(IRibbonControl control) => throw new NotImplementedException("JumpRight_Click");
        public void JumpLeft_Click(IRibbonControl control) => throw new NotImplementedException("JumpLeft_Click");
        public void JumpDown_Click(IRibbonControl control) => throw new NotImplementedException("JumpDown_Click");
        public void JumpUp_Click(IRibbonControl control) => throw new NotImplementedException("JumpUp_Click");
    }
}
