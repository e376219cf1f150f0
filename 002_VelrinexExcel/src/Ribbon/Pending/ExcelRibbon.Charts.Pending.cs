// PENDING SCAFFOLD (integration branch only, never lands): members of group Charts (J18, J19, J20) not written yet.
// Move each member into the real ExcelRibbon.Charts.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void QuickChart_Column_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Column_Click");
        public void QuickChart_Bar_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Bar_Click");
        public void QuickChart_Line_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Line_Click");
        public void QuickChart_Area_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Area_Click");
        public void QuickChart_Pie_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Pie_Click");
        public void QuickChart_Scatter_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Scatter_Click");
        public void QuickChart_Stock_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Stock_Click");
        public void QuickChart_Surface_Click(IRibbonControl control) => throw new NotImplementedException("QuickChart_Surface_Click");
        public void AddStatisticsLine_Click(IRibbonControl control) => throw new NotImplementedException("AddStatisticsLine_Click");
        public void AddTargetBand_Click(IRibbonControl control) => throw new NotImplementedException("AddTargetBand_Click");
        public void AddGrowthArrow_Click(IRibbonControl control) => throw new NotImplementedException("AddGrowthArrow_Click");
        public void SmartPlotOrder_Click(IRibbonControl control) => throw new NotImplementedException("SmartPlotOrder_Click");
        public void MoveDataLabels_Click(IRibbonControl control) => throw new NotImplementedException("MoveDataLabels_Click");
        public void SizeSmall_Click(IRibbonControl control) => throw new NotImplementedException("SizeSmall_Click");
        public void SizeDefault_Click(IRibbonControl control) => throw new NotImplementedException("SizeDefault_Click");
        public void SizeLarge_Click(IRibbonControl control) => throw new NotImplementedException("SizeLarge_Click");
        public void SizePresentation_Click(IRibbonControl control) => throw new NotImplementedException("SizePresentation_Click");
        public void SizeMatchWidth_Click(IRibbonControl control) => throw new NotImplementedException("SizeMatchWidth_Click");
        public void SizeMatchHeight_Click(IRibbonControl control) => throw new NotImplementedException("SizeMatchHeight_Click");
    }
}
