// PENDING SCAFFOLD (integration branch only, never lands): members of group CellFormats (J5, J6) not written yet.
// Move each member into the real ExcelRibbon.CellFormats.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void BorderCycle_Click(IRibbonControl control) => throw new NotImplementedException("BorderCycle_Click");
        public void TopBorder_Click(IRibbonControl control) => throw new NotImplementedException("TopBorder_Click");
        public void BottomBorder_Click(IRibbonControl control) => throw new NotImplementedException("BottomBorder_Click");
        public void LeftBorder_Click(IRibbonControl control) => throw new NotImplementedException("LeftBorder_Click");
        public void RightBorder_Click(IRibbonControl control) => throw new NotImplementedException("RightBorder_Click");
        public void InsideBorders_Click(IRibbonControl control) => throw new NotImplementedException("InsideBorders_Click");
        public void StyleCycle_Click(IRibbonControl control) => throw new NotImplementedException("StyleCycle_Click");
        public void AlignmentCycle_Click(IRibbonControl control) => throw new NotImplementedException("AlignmentCycle_Click");
        public void VerticalCycle_Click(IRibbonControl control) => throw new NotImplementedException("VerticalCycle_Click");
        public void UnderlineCycle_Click(IRibbonControl control) => throw new NotImplementedException("UnderlineCycle_Click");
        public void MergeCycle_Click(IRibbonControl control) => throw new NotImplementedException("MergeCycle_Click");
        public void IndentCycle_Click(IRibbonControl control) => throw new NotImplementedException("IndentCycle_Click");
        public void RightIndentCycle_Click(IRibbonControl control) => throw new NotImplementedException("RightIndentCycle_Click");
        public void FontStyleCycle_Click(IRibbonControl control) => throw new NotImplementedException("FontStyleCycle_Click");
        public void FontSizeCycle_Click(IRibbonControl control) => throw new NotImplementedException("FontSizeCycle_Click");
        public void IncreaseFont_Click(IRibbonControl control) => throw new NotImplementedException("IncreaseFont_Click");
        public void DecreaseFont_Click(IRibbonControl control) => throw new NotImplementedException("DecreaseFont_Click");
        public void IncreaseTableSize_Click(IRibbonControl control) => throw new NotImplementedException("IncreaseTableSize_Click");
        public void DecreaseTableSize_Click(IRibbonControl control) => throw new NotImplementedException("DecreaseTableSize_Click");
        public void PaintbrushCapture_Click(IRibbonControl control) => throw new NotImplementedException("PaintbrushCapture_Click");
        public void PaintbrushCycle_Click(IRibbonControl control) => throw new NotImplementedException("PaintbrushCycle_Click");
        public void WrapText_Click(IRibbonControl control) => throw new NotImplementedException("WrapText_Click");
        public void CaseCycle_Click(IRibbonControl control) => throw new NotImplementedException("CaseCycle_Click");
        public void ListCycle_Click(IRibbonControl control) => throw new NotImplementedException("ListCycle_Click");
        public void LeaderDots_Click(IRibbonControl control) => throw new NotImplementedException("LeaderDots_Click");
        public void FootnoteCycle_Click(IRibbonControl control) => throw new NotImplementedException("FootnoteCycle_Click");
        public void FootnoteToggle_Click(IRibbonControl control) => throw new NotImplementedException("FootnoteToggle_Click");
        public void SumBar_Click(IRibbonControl control) => throw new NotImplementedException("SumBar_Click");
    }
}
