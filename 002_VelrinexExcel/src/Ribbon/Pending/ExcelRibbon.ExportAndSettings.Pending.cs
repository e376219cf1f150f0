// PENDING SCAFFOLD (integration branch only, never lands): members of group ExportAndSettings (J21, J22, J23) not written yet.
// Move each member into the real ExcelRibbon.ExportAndSettings.cs as you write it, and delete this file when it is empty.
using System;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        public void ExportChart_Click(IRibbonControl control) => throw new NotImplementedException("ExportChart_Click");
        public void ExportToPPT_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_Click");
        public void ExportToPPT_AsImage_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_AsImage_Click");
        public void ExportToPPT_AsTable_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_AsTable_Click");
        public void ExportToPPT_AsText_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_AsText_Click");
        public void ExportToPPT_AsChart_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_AsChart_Click");
        public void ExportToPPT_AsEmbedded_Click(IRibbonControl control) => throw new NotImplementedException("ExportToPPT_AsEmbedded_Click");
        public void ExportToWord_Click(IRibbonControl control) => throw new NotImplementedException("ExportToWord_Click");
        public void InsertTemplate_Click(IRibbonControl control) => throw new NotImplementedException("InsertTemplate_Click");
        public void ChartLibrary_Click(IRibbonControl control) => throw new NotImplementedException("ChartLibrary_Click");
        public void TextSnippets_Click(IRibbonControl control) => throw new NotImplementedException("TextSnippets_Click");
        public void ManageLibraries_Click(IRibbonControl control) => throw new NotImplementedException("ManageLibraries_Click");
        public void ColorPalette_Click(IRibbonControl control) => throw new NotImplementedException("ColorPalette_Click");
        public void ColorCycles_Click(IRibbonControl control) => throw new NotImplementedException("ColorCycles_Click");
        public void NumberFormats_Click(IRibbonControl control) => throw new NotImplementedException("NumberFormats_Click");
        public void ShortcutManager_Click(IRibbonControl control) => throw new NotImplementedException("ShortcutManager_Click");
    }
}
