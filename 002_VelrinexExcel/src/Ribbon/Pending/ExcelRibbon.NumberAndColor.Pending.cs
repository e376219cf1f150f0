// PENDING SCAFFOLD (integration branch only, never lands): members of group NumberAndColor (J2, J3, J4) not written yet.
// Move each member into the real ExcelRibbon.NumberAndColor.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void NumberFormatCycle_Click(IRibbonControl control) => throw new NotImplementedException("NumberFormatCycle_Click");
        public void CurrencyCycle_Click(IRibbonControl control) => throw new NotImplementedException("CurrencyCycle_Click");
        public void PercentCycle_Click(IRibbonControl control) => throw new NotImplementedException("PercentCycle_Click");
        public void MultipleCycle_Click(IRibbonControl control) => throw new NotImplementedException("MultipleCycle_Click");
        public void DateCycle_Click(IRibbonControl control) => throw new NotImplementedException("DateCycle_Click");
        public void BinaryCycle_Click(IRibbonControl control) => throw new NotImplementedException("BinaryCycle_Click");
        public void RatioCycle_Click(IRibbonControl control) => throw new NotImplementedException("RatioCycle_Click");
        public void ApplyNumberFormatEntry_Click(IRibbonControl control) => throw new NotImplementedException("ApplyNumberFormatEntry_Click");
        public void SetActiveCurrencyAndApply_Click(IRibbonControl control) => throw new NotImplementedException("SetActiveCurrencyAndApply_Click");
        public void IncreaseDecimals_Click(IRibbonControl control) => throw new NotImplementedException("IncreaseDecimals_Click");
        public void DecreaseDecimals_Click(IRibbonControl control) => throw new NotImplementedException("DecreaseDecimals_Click");
        public void ShiftDecimalLeft_Click(IRibbonControl control) => throw new NotImplementedException("ShiftDecimalLeft_Click");
        public void ShiftDecimalRight_Click(IRibbonControl control) => throw new NotImplementedException("ShiftDecimalRight_Click");
        public void FontColorCycle_Click(IRibbonControl control) => throw new NotImplementedException("FontColorCycle_Click");
        public void FillColorCycle_Click(IRibbonControl control) => throw new NotImplementedException("FillColorCycle_Click");
        public void BorderColorCycle_Click(IRibbonControl control) => throw new NotImplementedException("BorderColorCycle_Click");
        public void FontColorPick_Click(IRibbonControl control) => throw new NotImplementedException("FontColorPick_Click");
        public void FillColorPick_Click(IRibbonControl control) => throw new NotImplementedException("FillColorPick_Click");
        public void BorderColorPick_Click(IRibbonControl control) => throw new NotImplementedException("BorderColorPick_Click");
        public void FontColorRemove_Click(IRibbonControl control) => throw new NotImplementedException("FontColorRemove_Click");
        public void FillColorRemove_Click(IRibbonControl control) => throw new NotImplementedException("FillColorRemove_Click");
        public void BorderColorRemove_Click(IRibbonControl control) => throw new NotImplementedException("BorderColorRemove_Click");
        public void FontColorMain_Click(IRibbonControl control) => throw new NotImplementedException("FontColorMain_Click");
        public void FillColorMain_Click(IRibbonControl control) => throw new NotImplementedException("FillColorMain_Click");
        public void BorderColorMain_Click(IRibbonControl control) => throw new NotImplementedException("BorderColorMain_Click");
        public IPictureDisp FontColorImage_Get(IRibbonControl control) => throw new NotImplementedException("FontColorImage_Get");
        public IPictureDisp FillColorImage_Get(IRibbonControl control) => throw new NotImplementedException("FillColorImage_Get");
        public IPictureDisp BorderColorImage_Get(IRibbonControl control) => throw new NotImplementedException("BorderColorImage_Get");
        public string ColorItem_GetLabel(IRibbonControl control) => throw new NotImplementedException("ColorItem_GetLabel");
        public bool ColorItem_GetVisible(IRibbonControl control) => throw new NotImplementedException("ColorItem_GetVisible");
        public string ColorItem_GetScreentip(IRibbonControl control) => throw new NotImplementedException("ColorItem_GetScreentip");
        public IPictureDisp ColorItem_GetImage(IRibbonControl control) => throw new NotImplementedException("ColorItem_GetImage");
        public string ColorItem_GetKeytip(IRibbonControl control) => throw new NotImplementedException("ColorItem_GetKeytip");
        public string GetDynamicSupertip(IRibbonControl control) => throw new NotImplementedException("GetDynamicSupertip");
        public void BlueBlackToggle_Click(IRibbonControl control) => throw new NotImplementedException("BlueBlackToggle_Click");
        public void PinstripesCycle_Click(IRibbonControl control) => throw new NotImplementedException("PinstripesCycle_Click");
        public void ChartColorCycle_Click(IRibbonControl control) => throw new NotImplementedException("ChartColorCycle_Click");
        public void AutoColor_Click(IRibbonControl control) => throw new NotImplementedException("AutoColor_Click");
        public void AutoColorSelection_Click(IRibbonControl control) => throw new NotImplementedException("AutoColorSelection_Click");
        public void AutoColorSheet_Click(IRibbonControl control) => throw new NotImplementedException("AutoColorSheet_Click");
        public void AutoColorWorkbook_Click(IRibbonControl control) => throw new NotImplementedException("AutoColorWorkbook_Click");
        public void AutoColorCycle_Click(IRibbonControl control) => throw new NotImplementedException("AutoColorCycle_Click");
        public void AutoColorSettings_Click(IRibbonControl control) => throw new NotImplementedException("AutoColorSettings_Click");
    }
}
