// PENDING SCAFFOLD (integration branch only, never lands): members of group RowsAndSaving (J13, J14, J15) not written yet.
// Move each member into the real ExcelRibbon.RowsAndSaving.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void RowHeightCycle_Click(IRibbonControl control) => throw new NotImplementedException("RowHeightCycle_Click");
        public void ColumnWidthCycle_Click(IRibbonControl control) => throw new NotImplementedException("ColumnWidthCycle_Click");
        public void AutoFitHeight_Click(IRibbonControl control) => throw new NotImplementedException("AutoFitHeight_Click");
        public void AutoFitWidth_Click(IRibbonControl control) => throw new NotImplementedException("AutoFitWidth_Click");
        public void InsertRow_Click(IRibbonControl control) => throw new NotImplementedException("InsertRow_Click");
        public void InsertColumn_Click(IRibbonControl control) => throw new NotImplementedException("InsertColumn_Click");
        public void DeleteRow_Click(IRibbonControl control) => throw new NotImplementedException("DeleteRow_Click");
        public void DeleteColumn_Click(IRibbonControl control) => throw new NotImplementedException("DeleteColumn_Click");
        public void GroupRow_Click(IRibbonControl control) => throw new NotImplementedException("GroupRow_Click");
        public void GroupColumn_Click(IRibbonControl control) => throw new NotImplementedException("GroupColumn_Click");
        public void UngroupRow_Click(IRibbonControl control) => throw new NotImplementedException("UngroupRow_Click");
        public void UngroupColumn_Click(IRibbonControl control) => throw new NotImplementedException("UngroupColumn_Click");
        public void HideRow_Click(IRibbonControl control) => throw new NotImplementedException("HideRow_Click");
        public void HideColumn_Click(IRibbonControl control) => throw new NotImplementedException("HideColumn_Click");
        public void UnhideRow_Click(IRibbonControl control) => throw new NotImplementedException("UnhideRow_Click");
        public void UnhideColumn_Click(IRibbonControl control) => throw new NotImplementedException("UnhideColumn_Click");
        public void ExpandAllRows_Click(IRibbonControl control) => throw new NotImplementedException("ExpandAllRows_Click");
        public void ExpandAllColumns_Click(IRibbonControl control) => throw new NotImplementedException("ExpandAllColumns_Click");
        public void CollapseAllRows_Click(IRibbonControl control) => throw new NotImplementedException("CollapseAllRows_Click");
        public void CollapseAllColumns_Click(IRibbonControl control) => throw new NotImplementedException("CollapseAllColumns_Click");
        public void ProperHide_Click(IRibbonControl control) => throw new NotImplementedException("ProperHide_Click");
        public void CopyRowColumnInfo_Click(IRibbonControl control) => throw new NotImplementedException("CopyRowColumnInfo_Click");
        public void PasteRowColumnInfo_Click(IRibbonControl control) => throw new NotImplementedException("PasteRowColumnInfo_Click");
        public void QuickSave_Click(IRibbonControl control) => throw new NotImplementedException("QuickSave_Click");
        public void QuickSaveAll_Click(IRibbonControl control) => throw new NotImplementedException("QuickSaveAll_Click");
        public void QuickSaveAs_Click(IRibbonControl control) => throw new NotImplementedException("QuickSaveAs_Click");
        public void QuickSaveUp_Click(IRibbonControl control) => throw new NotImplementedException("QuickSaveUp_Click");
        public void Reopen_Click(IRibbonControl control) => throw new NotImplementedException("Reopen_Click");
        public void PrepareToShare_Click(IRibbonControl control) => throw new NotImplementedException("PrepareToShare_Click");
        public void OptimizeFile_Click(IRibbonControl control) => throw new NotImplementedException("OptimizeFile_Click");
        public void DeleteCommentsNotes_Click(IRibbonControl control) => throw new NotImplementedException("DeleteCommentsNotes_Click");
    }
}
