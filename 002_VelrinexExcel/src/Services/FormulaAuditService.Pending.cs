// PENDING SCAFFOLD (integration branch only, never lands): the trace members ThisAddIn and the ribbon need.
// Move each member into FormulaAuditService.cs as you write it, and delete this file when it is empty.
using System;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class FormulaAuditService
    {
        public FormulaAuditService(Excel.Application excelApp) { }
        public bool IsAutoTracePrecedentsEnabled => throw new NotImplementedException();
        public bool IsAutoTraceDependentsEnabled => throw new NotImplementedException();
        public void AutoTraceOnSelectionChange(Excel.Range target) => throw new NotImplementedException();
    }
}
