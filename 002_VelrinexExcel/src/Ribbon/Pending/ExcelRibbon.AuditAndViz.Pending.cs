// PENDING SCAFFOLD (integration branch only, never lands): members of group AuditAndViz (J16, J17) not written yet.
// Move each member into the real ExcelRibbon.AuditAndViz.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void TraceIn_Click(IRibbonControl control) => throw new NotImplementedException("TraceIn_Click");
        public void TraceOut_Click(IRibbonControl control) => throw new NotImplementedException("TraceOut_Click");
        public void ModelCheck_Click(IRibbonControl control) => throw new NotImplementedException("ModelCheck_Click");
        public void SimplifyFormula_Click(IRibbonControl control) => throw new NotImplementedException("SimplifyFormula_Click");
        public void LastAuditedCell_Click(IRibbonControl control) => throw new NotImplementedException("LastAuditedCell_Click");
        public void AutoTracePrecedents_Click(IRibbonControl control) => throw new NotImplementedException("AutoTracePrecedents_Click");
        public void AutoTraceDependents_Click(IRibbonControl control) => throw new NotImplementedException("AutoTraceDependents_Click");
        public void ShowAllPrecedents_Click(IRibbonControl control) => throw new NotImplementedException("ShowAllPrecedents_Click");
        public void ShowAllDependents_Click(IRibbonControl control) => throw new NotImplementedException("ShowAllDependents_Click");
        public void ClearArrows_Click(IRibbonControl control) => throw new NotImplementedException("ClearArrows_Click");
        public void FindInconsistencies_Click(IRibbonControl control) => throw new NotImplementedException("FindInconsistencies_Click");
        public void FormulaFlow_Click(IRibbonControl control) => throw new NotImplementedException("FormulaFlow_Click");
        public void VizDependencyDirect_Click(IRibbonControl control) => throw new NotImplementedException("VizDependencyDirect_Click");
        public void VizDependencyReach_Click(IRibbonControl control) => throw new NotImplementedException("VizDependencyReach_Click");
        public void VizDependencyOutputs_Click(IRibbonControl control) => throw new NotImplementedException("VizDependencyOutputs_Click");
        public void VizUniformulas_Click(IRibbonControl control) => throw new NotImplementedException("VizUniformulas_Click");
        public void VizFormulaFlow_Click(IRibbonControl control) => throw new NotImplementedException("VizFormulaFlow_Click");
        public void VizFunctionalMap_Click(IRibbonControl control) => throw new NotImplementedException("VizFunctionalMap_Click");
        public void VizMagnitudeMap_Click(IRibbonControl control) => throw new NotImplementedException("VizMagnitudeMap_Click");
        public void VizKeyInputsDriver_Click(IRibbonControl control) => throw new NotImplementedException("VizKeyInputsDriver_Click");
        public void VizClear_Click(IRibbonControl control) => throw new NotImplementedException("VizClear_Click");
        public void VizScopeWorkbook_Click(IRibbonControl control, bool pressed) => throw new NotImplementedException("VizScopeWorkbook_Click");
        public bool VizScopeWorkbook_GetPressed(IRibbonControl control) => throw new NotImplementedException("VizScopeWorkbook_GetPressed");
    }
}
