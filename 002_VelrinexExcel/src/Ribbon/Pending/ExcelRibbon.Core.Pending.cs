// PENDING SCAFFOLD (integration branch only, never lands): members of group Core (J1, J24, J25) not written yet.
// Move each member into the real ExcelRibbon.Core.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void OnSelectionChanged(Excel.Range target) => throw new NotImplementedException("OnSelectionChanged");
        public bool AutoClearVisualizationForWorkbook(string workbookName) => throw new NotImplementedException("AutoClearVisualizationForWorkbook");
        public bool Button_GetEnabled(IRibbonControl control) => throw new NotImplementedException("Button_GetEnabled");
        public void SuperFind_Click(IRibbonControl control) => throw new NotImplementedException("SuperFind_Click");
        public void License_Click(IRibbonControl control) => throw new NotImplementedException("License_Click");
        public string License_GetLabel(IRibbonControl control) => throw new NotImplementedException("License_GetLabel");
    }
}
