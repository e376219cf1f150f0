using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using stdole;
using Velrinex.Excel.Ribbon;
using Velrinex.Excel.Services;
using Velrinex.Core.Settings;
using Velrinex.Core.ColorPalette;
using Velrinex.Excel.Controls;

namespace Velrinex.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Velrinex — Core Services for Excel
    /// Main add-in entry point that initializes the ribbon and all services.
    /// 
    /// This implements COM / Excel COM integration (IDTExtensibility2 + IRibbonExtensibility).
    /// </summary>
    [ComVisible(true)]
    [Guid("b6f3c5d2-3a4e-5f6a-9b8d-0e2c4f5a6b7c")]
    [ProgId("Velrinex.Excel.ThisAddIn")]
    public partial class ThisAddIn : IDTExtensibility2, IRibbonExtensibility
    {
        // Core services
        private Excel.Application _excelApp;
        private SettingsManager _settingsManager;
        private ColorPaletteManager _colorPaletteManager;
        private ShortcutManager _shortcutManager;
        private ExcelRibbon _ribbon;

        /// <summary>
        /// Formula audit service for dependency tracing.
        /// </summary>
        private FormulaAuditService _auditService;

        /// <summary>
        /// Host form for the Super Find child-window pane.
        /// </summary>
        private Form _superFindHostForm;

        /// <summary>
        /// SuperFind UserControl content.
        /// </summary>
        private SuperFindControl _superFindControl;

        /// <summary>
        /// Timer to track XLDESK resize events and reposition the panel.
        /// </summary>
        private System.Windows.Forms.Timer _repositionTimer;

        /// <summary>
        /// The XLDESK HWND that the host form is currently embedded in.
        /// </summary>
        private IntPtr _xlDeskHwnd;

        /// <summary>
        /// Whether the SuperFind panel is currently shown.
        /// </summary>
        private bool _superFindVisible;

        /// <summary>
        /// Panel width at 96 DPI.
        /// </summary>
        private const int SuperFindPanelWidth = 320;

        // Native methods for child window embedding — matches VBA SuperFind
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        // DPI awareness — without this, Excel's XLDESK reports rectangles in DPI-scaled
        // virtual coordinates, and MoveWindow clamps child widths to smaller physical values,
        // producing empty space on the right.
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        [DllImport("shcore.dll", SetLastError = true)]
        private static extern int SetProcessDpiAwareness(int awareness);

        // Per-window DPI: returns the DPI of a window's current monitor.
        // Fallback when the per-process awareness call doesn't propagate to the COM-loaded process.
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// The Excel Application object.
        /// </summary>
        public Excel.Application ExcelApplication => _excelApp;

        /// <summary>
        /// Settings manager instance.
        /// </summary>
        public SettingsManager Settings => _settingsManager;

        /// <summary>
        /// Color palette manager instance.
        /// </summary>
        public ColorPaletteManager ColorPalette => _colorPaletteManager;

        /// <summary>
        /// Keyboard shortcut manager instance.
        /// </summary>
        public ShortcutManager ShortcutManager => _shortcutManager;

        #region IDTExtensibility2 Implementation

        // Called when the collection of add-ins changes
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        // Called when the application is starting up
        public void OnStartupComplete(ref Array custom)
        {
        }

        // Called when the application is shutting down
        public void OnBeginShutdown(ref Array custom)
        {
        }

        #endregion

        #region IRibbonExtensibility Implementation

        /// <summary>
        /// Returns the XML content of the ribbon.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            // A new ExcelRibbon is created on every GetCustomUI call, and all the callbacks below
            // forward to it. Before this runs, _ribbon is null, so void callbacks do nothing and
            // getters return their fallback values.
            _ribbon = new ExcelRibbon();
            return _ribbon.GetCustomUI(RibbonID);
        }

        #endregion

        #region Ribbon Callbacks

        /// <summary>
        /// Called when the ribbon loads.
        /// </summary>
        public void Ribbon_OnLoad(IRibbonUI ribbonUI)
        {
            _ribbon?.Ribbon_OnLoad(ribbonUI);
        }

        /// <summary>
        /// Loads an image from the add-in's Images folder and returns it as IPictureDisp.
        /// </summary>
        public stdole.IPictureDisp LoadImage(string imageName)
        {
            try
            {
                // Try loading from the Images directory in the add-in folder
                var assemblyDir = Path.GetDirectoryName(typeof(ThisAddIn).Assembly.Location);
                var imagePath = Path.Combine(assemblyDir, "Images", imageName + ".png");
                if (File.Exists(imagePath))
                {
                    // The file stays locked for as long as the Image object is alive, because
                    // Image.FromFile keeps it open.
                    var image = System.Drawing.Image.FromFile(imagePath);
                    return PictureDispHelper.GetIPictureDisp(image);
                }
                // Returns null when the png is missing or fails to load, which leaves the control
                // without an image.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Ribbon Button Callbacks

        // PrepareToShare
        public void PrepareToShare_Click(IRibbonControl control)
        {
            _ribbon?.PrepareToShare_Click(control);
        }

        // NumberFormatCycle — Number Format Cycling Category
        public void NumberFormatCycle_Click(IRibbonControl control)
        {
            _ribbon?.NumberFormatCycle_Click(control);
        }

        // CurrencyCycle — Number Format Cycling Category
        public void CurrencyCycle_Click(IRibbonControl control)
        {
            _ribbon?.CurrencyCycle_Click(control);
        }

        // PercentCycle — Number Format Cycling Category
        public void PercentCycle_Click(IRibbonControl control)
        {
            _ribbon?.PercentCycle_Click(control);
        }

        // MultipleCycle — Number Format Cycling Category
        public void MultipleCycle_Click(IRibbonControl control)
        {
            _ribbon?.MultipleCycle_Click(control);
        }

        // DateCycle — Number Format Cycling Category
        public void DateCycle_Click(IRibbonControl control)
        {
            _ribbon?.DateCycle_Click(control);
        }

        // ApplyNumberFormatEntry — Number Format Cycling Category
        public void ApplyNumberFormatEntry_Click(IRibbonControl control)
        {
            _ribbon?.ApplyNumberFormatEntry_Click(control);
        }

        // SetActiveCurrencyAndApply — Number Format Cycling Category
        public void SetActiveCurrencyAndApply_Click(IRibbonControl control)
        {
            _ribbon?.SetActiveCurrencyAndApply_Click(control);
        }

        // IncreaseDecimals — Number Format Cycling Category
        public void IncreaseDecimals_Click(IRibbonControl control)
        {
            _ribbon?.IncreaseDecimals_Click(control);
        }

        // DecreaseDecimals — Number Format Cycling Category
        public void DecreaseDecimals_Click(IRibbonControl control)
        {
            _ribbon?.DecreaseDecimals_Click(control);
        }

        // FontColorCycle — Color Cycling Category
        public void FontColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.FontColorCycle_Click(control);
        }

        // FillColorCycle — Color Cycling Category
        public void FillColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.FillColorCycle_Click(control);
        }

        // FontColorPick — Dynamic Color Menu
        public void FontColorPick_Click(IRibbonControl control)
        {
            _ribbon?.FontColorPick_Click(control);
        }

        // FillColorPick — Dynamic Color Menu
        public void FillColorPick_Click(IRibbonControl control)
        {
            _ribbon?.FillColorPick_Click(control);
        }

        // FontColorRemove — Dynamic Color Menu
        public void FontColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.FontColorRemove_Click(control);
        }

        // FillColorRemove — Dynamic Color Menu
        public void FillColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.FillColorRemove_Click(control);
        }

        // BorderColorPick — Dynamic Color Menu
        public void BorderColorPick_Click(IRibbonControl control)
        {
            _ribbon?.BorderColorPick_Click(control);
        }

        // BorderColorRemove — Dynamic Color Menu
        public void BorderColorRemove_Click(IRibbonControl control)
        {
            _ribbon?.BorderColorRemove_Click(control);
        }

        // FontColorMain — Main action: toggle between font color and eraser
        public void FontColorMain_Click(IRibbonControl control)
        {
            _ribbon?.FontColorMain_Click(control);
        }

        // FillColorMain — Main action: toggle between fill color and eraser
        public void FillColorMain_Click(IRibbonControl control)
        {
            _ribbon?.FillColorMain_Click(control);
        }

        // BorderColorMain — Main action: toggle between border color and eraser
        public void BorderColorMain_Click(IRibbonControl control)
        {
            _ribbon?.BorderColorMain_Click(control);
        }

        // FontColorImage_Get — Dynamic icon for splitButton
        public IPictureDisp FontColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.FontColorImage_Get(control);
        }

        // FillColorImage_Get — Dynamic icon for splitButton
        public IPictureDisp FillColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.FillColorImage_Get(control);
        }

        // BorderColorImage_Get — Dynamic icon for splitButton
        public IPictureDisp BorderColorImage_Get(IRibbonControl control)
        {
            return _ribbon?.BorderColorImage_Get(control);
        }

        // GetLabel/GetVisible for Dynamic buttons
        public string ColorItem_GetLabel(IRibbonControl control)
        {
            // When there is no ribbon, the label falls back to "(empty)", visibility to false, and
            // tips to "". These fallbacks keep the dynamic menu items hidden.
            return _ribbon?.ColorItem_GetLabel(control) ?? "(empty)";
        }

        public bool ColorItem_GetVisible(IRibbonControl control)
        {
            return _ribbon?.ColorItem_GetVisible(control) ?? false;
        }

        public string ColorItem_GetScreentip(IRibbonControl control)
        {
            return _ribbon?.ColorItem_GetScreentip(control) ?? "";
        }

        public stdole.IPictureDisp ColorItem_GetImage(IRibbonControl control)
        {
            return _ribbon?.ColorItem_GetImage(control);
        }

        // GetKeytip — Dynamic keytip based on control.Id
        public string ColorItem_GetKeytip(IRibbonControl control)
        {
            return _ribbon?.ColorItem_GetKeytip(control) ?? "";
        }

        // GetSupertip — Dynamic supertip showing color swatch and previous color name
        public string GetDynamicSupertip(IRibbonControl control)
        {
            return _ribbon?.GetDynamicSupertip(control) ?? "";
        }

        // BorderCycle
        public void BorderCycle_Click(IRibbonControl control)
        {
            _ribbon?.BorderCycle_Click(control);
        }

        // StyleCycle
        public void StyleCycle_Click(IRibbonControl control)
        {
            _ribbon?.StyleCycle_Click(control);
        }

        // AlignmentCycle
        public void AlignmentCycle_Click(IRibbonControl control)
        {
            _ribbon?.AlignmentCycle_Click(control);
        }

        // UnderlineCycle
        public void UnderlineCycle_Click(IRibbonControl control)
        {
            _ribbon?.UnderlineCycle_Click(control);
        }

        // MergeCycle
        public void MergeCycle_Click(IRibbonControl control)
        {
            _ribbon?.MergeCycle_Click(control);
        }

        // IndentCycle
        public void IndentCycle_Click(IRibbonControl control)
        {
            _ribbon?.IndentCycle_Click(control);
        }

        // AutoColor
        public void AutoColor_Click(IRibbonControl control)
        {
            _ribbon?.AutoColor_Click(control);
        }

        // FastFillRight
        public void FastFillRight_Click(IRibbonControl control)
        {
            _ribbon?.FastFillRight_Click(control);
        }

        // FastFillDown
        public void FastFillDown_Click(IRibbonControl control)
        {
            _ribbon?.FastFillDown_Click(control);
        }

        // FlipSign
        public void FlipSign_Click(IRibbonControl control)
        {
            _ribbon?.FlipSign_Click(control);
        }

        // SoftDisable
        public void SoftDisable_Click(IRibbonControl control)
        {
            _ribbon?.SoftDisable_Click(control);
        }

        // HardDisable
        public void HardDisable_Click(IRibbonControl control)
        {
            _ribbon?.HardDisable_Click(control);
        }

        // WrapText
        public void WrapText_Click(IRibbonControl control)
        {
            _ribbon?.WrapText_Click(control);
        }

        // SuperFind — Show the SuperFind pane
        public void SuperFind_Click(IRibbonControl control)
        {
            _ribbon?.SuperFind_Click(control);
        }

        // MaximizeView — Formulas Audit Category
        public void MaximizeView_Click(IRibbonControl control)
        {
            _ribbon?.MaximizeView_Click(control);
        }

        // ToggleGridlines — Toggle gridlines on the active window
        public void ToggleGridlines_Click(IRibbonControl control)
        {
            _ribbon?.ToggleGridlines_Click(control);
        }

        // VizDependencyDirect — Dependency map, direct only
        public void VizDependencyDirect_Click(IRibbonControl control) { _ribbon?.VizDependencyDirect_Click(control); }
        // VizDependencyReach — Dependency map + direct precedents-of-precedents
        public void VizDependencyReach_Click(IRibbonControl control) { _ribbon?.VizDependencyReach_Click(control); }
        // VizDependencyOutputs — Dependency map + every dependent output cell
        public void VizDependencyOutputs_Click(IRibbonControl control) { _ribbon?.VizDependencyOutputs_Click(control); }
        // VizUniformulas — Formula / data heatmap
        public void VizUniformulas_Click(IRibbonControl control) { _ribbon?.VizUniformulas_Click(control); }
        // VizFormulaFlow — Formula dataflow (multi-color chain tracing)
        public void VizFormulaFlow_Click(IRibbonControl control) { _ribbon?.VizFormulaFlow_Click(control); }
        // VizFunctionalMap — Reverse formula topology map
        public void VizFunctionalMap_Click(IRibbonControl control) { _ribbon?.VizFunctionalMap_Click(control); }
        // VizMagnitudeMap — Recursive-subtotal magnitude lines
        public void VizMagnitudeMap_Click(IRibbonControl control) { _ribbon?.VizMagnitudeMap_Click(control); }
        // VizKeyInputsDriver — Key-inputs driver map (sensitivity × influence)
        public void VizKeyInputsDriver_Click(IRibbonControl control) { _ribbon?.VizKeyInputsDriver_Click(control); }
        // VizClear — Clear every Velrinex visualization (cells + text boxes)
        public void VizClear_Click(IRibbonControl control) { _ribbon?.VizClear_Click(control); }
        // VizScopeWorkbook — Toggle the workbook-wide scope modifier
        public void VizScopeWorkbook_Click(IRibbonControl control, bool pressed) { _ribbon?.VizScopeWorkbook_Click(control, pressed); }
        public bool VizScopeWorkbook_GetPressed(IRibbonControl control) => _ribbon?.VizScopeWorkbook_GetPressed(control) ?? false;

        // QuickSaveUp
        public void QuickSaveUp_Click(IRibbonControl control)
        {
            _ribbon?.QuickSaveUp_Click(control);
        }

        // TraceIn
        public void TraceIn_Click(IRibbonControl control)
        {
            _ribbon?.TraceIn_Click(control);
        }

        // TraceOut
        public void TraceOut_Click(IRibbonControl control)
        {
            _ribbon?.TraceOut_Click(control);
        }

        // ModelCheck — Formulas Audit Category
        public void ModelCheck_Click(IRibbonControl control)
        {
            _ribbon?.ModelCheck_Click(control);
        }

        // SimplifyFormula
        public void SimplifyFormula_Click(IRibbonControl control)
        {
            _ribbon?.SimplifyFormula_Click(control);
        }

        // FindInconsistencies
        public void FindInconsistencies_Click(IRibbonControl control)
        {
            _ribbon?.FindInconsistencies_Click(control);
        }

        // FormulaFlow
        public void FormulaFlow_Click(IRibbonControl control)
        {
            _ribbon?.FormulaFlow_Click(control);
        }

        // QuickChart_Column — Charting Category
        public void QuickChart_Column_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Column_Click(control);
        }

        // QuickChart_Bar — Charting Category
        public void QuickChart_Bar_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Bar_Click(control);
        }

        // QuickChart_Line — Charting Category
        public void QuickChart_Line_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Line_Click(control);
        }

        // QuickChart_Area — Charting Category
        public void QuickChart_Area_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Area_Click(control);
        }

        // QuickChart_Pie — Charting Category
        public void QuickChart_Pie_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Pie_Click(control);
        }

        // QuickChart_Scatter — Charting Category
        public void QuickChart_Scatter_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Scatter_Click(control);
        }

        // QuickChart_Stock — Charting Category
        public void QuickChart_Stock_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Stock_Click(control);
        }

        // QuickChart_Surface — Charting Category
        public void QuickChart_Surface_Click(IRibbonControl control)
        {
            _ribbon?.QuickChart_Surface_Click(control);
        }

        // AddStatisticsLine — Charting Category
        public void AddStatisticsLine_Click(IRibbonControl control)
        {
            _ribbon?.AddStatisticsLine_Click(control);
        }

        // AddTargetBand — Charting Category
        public void AddTargetBand_Click(IRibbonControl control)
        {
            _ribbon?.AddTargetBand_Click(control);
        }

        // AddGrowthArrow — Charting Category
        public void AddGrowthArrow_Click(IRibbonControl control)
        {
            _ribbon?.AddGrowthArrow_Click(control);
        }

        // SmartPlotOrder — Charting Category
        public void SmartPlotOrder_Click(IRibbonControl control)
        {
            _ribbon?.SmartPlotOrder_Click(control);
        }

        // MoveDataLabels — Charting Category
        public void MoveDataLabels_Click(IRibbonControl control)
        {
            _ribbon?.MoveDataLabels_Click(control);
        }

        // SizeSmall — Charting Category
        public void SizeSmall_Click(IRibbonControl control)
        {
            _ribbon?.SizeSmall_Click(control);
        }

        // SizeDefault — Charting Category
        public void SizeDefault_Click(IRibbonControl control)
        {
            _ribbon?.SizeDefault_Click(control);
        }

        // SizeLarge — Charting Category
        public void SizeLarge_Click(IRibbonControl control)
        {
            _ribbon?.SizeLarge_Click(control);
        }

        // SizePresentation — Charting Category
        public void SizePresentation_Click(IRibbonControl control)
        {
            _ribbon?.SizePresentation_Click(control);
        }

        // SizeMatchWidth — Charting Category
        public void SizeMatchWidth_Click(IRibbonControl control)
        {
            _ribbon?.SizeMatchWidth_Click(control);
        }

        // SizeMatchHeight — Charting Category
        public void SizeMatchHeight_Click(IRibbonControl control)
        {
            _ribbon?.SizeMatchHeight_Click(control);
        }

        // ExportChart — Charting Category
        public void ExportChart_Click(IRibbonControl control)
        {
            _ribbon?.ExportChart_Click(control);
        }

        // ExportToPPT — Presentation Export Category
        public void ExportToPPT_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_Click(control);
        }

        // ExportToPPT_AsImage — Presentation Export Category
        public void ExportToPPT_AsImage_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_AsImage_Click(control);
        }

        // ExportToPPT_AsTable — Presentation Export Category
        public void ExportToPPT_AsTable_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_AsTable_Click(control);
        }

        // ExportToPPT_AsText — Presentation Export Category
        public void ExportToPPT_AsText_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_AsText_Click(control);
        }

        // ExportToPPT_AsChart — Presentation Export Category
        public void ExportToPPT_AsChart_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_AsChart_Click(control);
        }

        // ExportToPPT_AsEmbedded — Presentation Export Category
        public void ExportToPPT_AsEmbedded_Click(IRibbonControl control)
        {
            _ribbon?.ExportToPPT_AsEmbedded_Click(control);
        }

        // ExportToWord — Word Export Category
        public void ExportToWord_Click(IRibbonControl control)
        {
            _ribbon?.ExportToWord_Click(control);
        }

        // InsertTemplate
        public void InsertTemplate_Click(IRibbonControl control)
        {
            _ribbon?.InsertTemplate_Click(control);
        }

        // ChartLibrary
        public void ChartLibrary_Click(IRibbonControl control)
        {
            _ribbon?.ChartLibrary_Click(control);
        }

        // TextSnippets
        public void TextSnippets_Click(IRibbonControl control)
        {
            _ribbon?.TextSnippets_Click(control);
        }

        // ManageLibraries
        public void ManageLibraries_Click(IRibbonControl control)
        {
            _ribbon?.ManageLibraries_Click(control);
        }

        // OptimizeFile
        public void OptimizeFile_Click(IRibbonControl control)
        {
            _ribbon?.OptimizeFile_Click(control);
        }

        // ColorPalette
        public void ColorPalette_Click(IRibbonControl control)
        {
            _ribbon?.ColorPalette_Click(control);
        }

        // ColorCycles — Color Cycles Category
        public void ColorCycles_Click(IRibbonControl control)
        {
            _ribbon?.ColorCycles_Click(control);
        }

        // NumberFormats — Number Formats Category
        public void NumberFormats_Click(IRibbonControl control)
        {
            _ribbon?.NumberFormats_Click(control);
        }

        // ShortcutManager
        public void ShortcutManager_Click(IRibbonControl control)
        {
            _ribbon?.ShortcutManager_Click(control);
        }

        // BinaryCycle
        public void BinaryCycle_Click(IRibbonControl control)
        {
            _ribbon?.BinaryCycle_Click(control);
        }

        // RatioCycle
        public void RatioCycle_Click(IRibbonControl control)
        {
            _ribbon?.RatioCycle_Click(control);
        }

        // ShiftDecimalLeft
        public void ShiftDecimalLeft_Click(IRibbonControl control)
        {
            _ribbon?.ShiftDecimalLeft_Click(control);
        }

        // ShiftDecimalRight
        public void ShiftDecimalRight_Click(IRibbonControl control)
        {
            _ribbon?.ShiftDecimalRight_Click(control);
        }

        // BlueBlackToggle
        public void BlueBlackToggle_Click(IRibbonControl control)
        {
            _ribbon?.BlueBlackToggle_Click(control);
        }

        // BorderColorCycle
        public void BorderColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.BorderColorCycle_Click(control);
        }

        // ChartColorCycle — Colors Category
        public void ChartColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.ChartColorCycle_Click(control);
        }

        // PinstripesCycle — Colors Category
        public void PinstripesCycle_Click(IRibbonControl control)
        {
            _ribbon?.PinstripesCycle_Click(control);
        }

        // AutoColorCycle — Colors Category (Generic Settings submenu)
        public void AutoColorCycle_Click(IRibbonControl control)
        {
            _ribbon?.AutoColorCycle_Click(control);
        }

        // AutoColorSelection — Colors Category (Generic: Selection > Settings)
        public void AutoColorSelection_Click(IRibbonControl control)
        {
            _ribbon?.AutoColorSelection_Click(control);
        }

        // AutoColorSheet — Colors Category (Generic: Sheet > Settings)
        public void AutoColorSheet_Click(IRibbonControl control)
        {
            _ribbon?.AutoColorSheet_Click(control);
        }

        // AutoColorWorkbook — Colors Category (Generic: Workbook > Settings)
        public void AutoColorWorkbook_Click(IRibbonControl control)
        {
            _ribbon?.AutoColorWorkbook_Click(control);
        }

        // AutoColorSettings — Colors Category (Generic AutoColor > Settings)
        public void AutoColorSettings_Click(IRibbonControl control)
        {
            _ribbon?.AutoColorSettings_Click(control);
        }

        // VerticalCycle
        public void VerticalCycle_Click(IRibbonControl control)
        {
            _ribbon?.VerticalCycle_Click(control);
        }

        // RightIndentCycle
        public void RightIndentCycle_Click(IRibbonControl control)
        {
            _ribbon?.RightIndentCycle_Click(control);
        }

        // TopBorder
        public void TopBorder_Click(IRibbonControl control)
        {
            _ribbon?.TopBorder_Click(control);
        }

        // BottomBorder
        public void BottomBorder_Click(IRibbonControl control)
        {
            _ribbon?.BottomBorder_Click(control);
        }

        // LeftBorder
        public void LeftBorder_Click(IRibbonControl control)
        {
            _ribbon?.LeftBorder_Click(control);
        }

        // RightBorder
        public void RightBorder_Click(IRibbonControl control)
        {
            _ribbon?.RightBorder_Click(control);
        }

        // InsideBorders
        public void InsideBorders_Click(IRibbonControl control)
        {
            _ribbon?.InsideBorders_Click(control);
        }

        // FontStyleCycle
        public void FontStyleCycle_Click(IRibbonControl control)
        {
            _ribbon?.FontStyleCycle_Click(control);
        }

        // FontSizeCycle
        public void FontSizeCycle_Click(IRibbonControl control)
        {
            _ribbon?.FontSizeCycle_Click(control);
        }

        // IncreaseFont
        public void IncreaseFont_Click(IRibbonControl control)
        {
            _ribbon?.IncreaseFont_Click(control);
        }

        // DecreaseFont
        public void DecreaseFont_Click(IRibbonControl control)
        {
            _ribbon?.DecreaseFont_Click(control);
        }

        // IncreaseTableSize — Table Formatting Category
        public void IncreaseTableSize_Click(IRibbonControl control)
        {
            _ribbon?.IncreaseTableSize_Click(control);
        }

        // DecreaseTableSize — Table Formatting Category
        public void DecreaseTableSize_Click(IRibbonControl control)
        {
            _ribbon?.DecreaseTableSize_Click(control);
        }

        // PaintbrushCapture — Table Formatting Category
        public void PaintbrushCapture_Click(IRibbonControl control)
        {
            _ribbon?.PaintbrushCapture_Click(control);
        }

        // PaintbrushCycle — Table Formatting Category
        public void PaintbrushCycle_Click(IRibbonControl control)
        {
            _ribbon?.PaintbrushCycle_Click(control);
        }

        // CaseCycle
        public void CaseCycle_Click(IRibbonControl control)
        {
            _ribbon?.CaseCycle_Click(control);
        }

        // ListCycle — Format Text: List Prefix
        public void ListCycle_Click(IRibbonControl control)
        {
            _ribbon?.ListCycle_Click(control);
        }

        // LeaderDots — Format Text: TOC Dotted Leaders
        public void LeaderDots_Click(IRibbonControl control)
        {
            _ribbon?.LeaderDots_Click(control);
        }

        // FootnoteCycle — Format Text: Footnote Superscript
        public void FootnoteCycle_Click(IRibbonControl control)
        {
            _ribbon?.FootnoteCycle_Click(control);
        }

        // FootnoteToggle — Format Text: Footnote Format
        public void FootnoteToggle_Click(IRibbonControl control)
        {
            _ribbon?.FootnoteToggle_Click(control);
        }

        // SumBar
        public void SumBar_Click(IRibbonControl control)
        {
            _ribbon?.SumBar_Click(control);
        }

        // ErrorWrap
        public void ErrorWrap_Click(IRibbonControl control)
        {
            _ribbon?.ErrorWrap_Click(control);
        }

        // CommentFormula — Formula Tools
        public void CommentFormula_Click(IRibbonControl control)
        {
            _ribbon?.CommentFormula_Click(control);
        }

        // CleanCells — Data Cleaning
        public void CleanCells_Click(IRibbonControl control)
        {
            _ribbon?.CleanCells_Click(control);
        }

        // AnchorFormulaCycle — Formulas Append Category
        public void AnchorFormulaCycle_Click(IRibbonControl control)
        {
            _ribbon?.AnchorFormulaCycle_Click(control);
        }

        // Flatten
        public void Flatten_Click(IRibbonControl control)
        {
            _ribbon?.Flatten_Click(control);
        }

        // Untranspose
        public void Untranspose_Click(IRibbonControl control)
        {
            _ribbon?.Untranspose_Click(control);
        }

        // WrapParentheses
        public void WrapParentheses_Click(IRibbonControl control)
        {
            _ribbon?.WrapParentheses_Click(control);
        }

        // PasteInsert_Click
        public void PasteInsert_Click(IRibbonControl control)
        {
            _ribbon?.PasteInsert_Click(control);
        }

        // PasteNumberFormats_Click
        public void PasteNumberFormats_Click(IRibbonControl control)
        {
            _ribbon?.PasteNumberFormats_Click(control);
        }

        // PasteLinks_Click
        public void PasteLinks_Click(IRibbonControl control)
        {
            _ribbon?.PasteLinks_Click(control);
        }

        // PasteExact_Click
        public void PasteExact_Click(IRibbonControl control)
        {
            _ribbon?.PasteExact_Click(control);
        }

        // PasteDuplicate_Click
        public void PasteDuplicate_Click(IRibbonControl control)
        {
            _ribbon?.PasteDuplicate_Click(control);
        }

        // PasteTranspose_Click
        public void PasteTranspose_Click(IRibbonControl control)
        {
            _ribbon?.PasteTranspose_Click(control);
        }

        // LastAuditedCell
        public void LastAuditedCell_Click(IRibbonControl control)
        {
            _ribbon?.LastAuditedCell_Click(control);
        }

        // AutoTracePrecedents
        public void AutoTracePrecedents_Click(IRibbonControl control)
        {
            _ribbon?.AutoTracePrecedents_Click(control);
        }

        // AutoTraceDependents
        public void AutoTraceDependents_Click(IRibbonControl control)
        {
            _ribbon?.AutoTraceDependents_Click(control);
        }

        // ShowAllPrecedents
        public void ShowAllPrecedents_Click(IRibbonControl control)
        {
            _ribbon?.ShowAllPrecedents_Click(control);
        }

        // ShowAllDependents
        public void ShowAllDependents_Click(IRibbonControl control)
        {
            _ribbon?.ShowAllDependents_Click(control);
        }

        // ClearArrows
        public void ClearArrows_Click(IRibbonControl control)
        {
            _ribbon?.ClearArrows_Click(control);
        }

        // ZoomIn
        public void ZoomIn_Click(IRibbonControl control)
        {
            _ribbon?.ZoomIn_Click(control);
        }

        // ZoomOut
        public void ZoomOut_Click(IRibbonControl control)
        {
            _ribbon?.ZoomOut_Click(control);
        }

        // HidePageBreaks
        public void HidePageBreaks_Click(IRibbonControl control)
        {
            _ribbon?.HidePageBreaks_Click(control);
        }

        // SmartPrintArea
        public void SmartPrintArea_Click(IRibbonControl control)
        {
            _ribbon?.SmartPrintArea_Click(control);
        }

        // AddWatch
        public void AddWatch_Click(IRibbonControl control)
        {
            _ribbon?.AddWatch_Click(control);
        }

        // NextWatch
        public void NextWatch_Click(IRibbonControl control)
        {
            _ribbon?.NextWatch_Click(control);
        }

        // PreviousWatch
        public void PreviousWatch_Click(IRibbonControl control)
        {
            _ribbon?.PreviousWatch_Click(control);
        }

        // RemoveWatch
        public void RemoveWatch_Click(IRibbonControl control)
        {
            _ribbon?.RemoveWatch_Click(control);
        }

        // FirstSheet
        public void FirstSheet_Click(IRibbonControl control)
        {
            _ribbon?.FirstSheet_Click(control);
        }

        // LastSheet
        public void LastSheet_Click(IRibbonControl control)
        {
            _ribbon?.LastSheet_Click(control);
        }

        // NextSheetLoop
        public void NextSheetLoop_Click(IRibbonControl control)
        {
            _ribbon?.NextSheetLoop_Click(control);
        }

        // PreviousSheetLoop
        public void PreviousSheetLoop_Click(IRibbonControl control)
        {
            _ribbon?.PreviousSheetLoop_Click(control);
        }

        // ActivateSheet
        public void ActivateSheet_Click(IRibbonControl control)
        {
            _ribbon?.ActivateSheet_Click(control);
        }

        // MoveSheetLeft
        public void MoveSheetLeft_Click(IRibbonControl control)
        {
            _ribbon?.MoveSheetLeft_Click(control);
        }

        // MoveSheetRight
        public void MoveSheetRight_Click(IRibbonControl control)
        {
            _ribbon?.MoveSheetRight_Click(control);
        }

        // GoToMin
        public void GoToMin_Click(IRibbonControl control)
        {
            _ribbon?.GoToMin_Click(control);
        }

        // GoToMax
        public void GoToMax_Click(IRibbonControl control)
        {
            _ribbon?.GoToMax_Click(control);
        }

        // JumpRight
        public void JumpRight_Click(IRibbonControl control)
        {
            _ribbon?.JumpRight_Click(control);
        }

        // JumpLeft
        public void JumpLeft_Click(IRibbonControl control)
        {
            _ribbon?.JumpLeft_Click(control);
        }

        // JumpDown
        public void JumpDown_Click(IRibbonControl control)
        {
            _ribbon?.JumpDown_Click(control);
        }

        // JumpUp
        public void JumpUp_Click(IRibbonControl control)
        {
            _ribbon?.JumpUp_Click(control);
        }

        // RowHeightCycle
        public void RowHeightCycle_Click(IRibbonControl control)
        {
            _ribbon?.RowHeightCycle_Click(control);
        }

        // ColumnWidthCycle
        public void ColumnWidthCycle_Click(IRibbonControl control)
        {
            _ribbon?.ColumnWidthCycle_Click(control);
        }

        // AutoFitHeight
        public void AutoFitHeight_Click(IRibbonControl control)
        {
            _ribbon?.AutoFitHeight_Click(control);
        }

        // AutoFitWidth
        public void AutoFitWidth_Click(IRibbonControl control)
        {
            _ribbon?.AutoFitWidth_Click(control);
        }

        // InsertRow
        public void InsertRow_Click(IRibbonControl control)
        {
            _ribbon?.InsertRow_Click(control);
        }

        // InsertColumn
        public void InsertColumn_Click(IRibbonControl control)
        {
            _ribbon?.InsertColumn_Click(control);
        }

        // DeleteRow
        public void DeleteRow_Click(IRibbonControl control)
        {
            _ribbon?.DeleteRow_Click(control);
        }

        // DeleteColumn
        public void DeleteColumn_Click(IRibbonControl control)
        {
            _ribbon?.DeleteColumn_Click(control);
        }

        // GroupRow
        public void GroupRow_Click(IRibbonControl control)
        {
            _ribbon?.GroupRow_Click(control);
        }

        // GroupColumn
        public void GroupColumn_Click(IRibbonControl control)
        {
            _ribbon?.GroupColumn_Click(control);
        }

        // UngroupRow
        public void UngroupRow_Click(IRibbonControl control)
        {
            _ribbon?.UngroupRow_Click(control);
        }

        // UngroupColumn
        public void UngroupColumn_Click(IRibbonControl control)
        {
            _ribbon?.UngroupColumn_Click(control);
        }

        // HideRow
        public void HideRow_Click(IRibbonControl control)
        {
            _ribbon?.HideRow_Click(control);
        }

        // HideColumn
        public void HideColumn_Click(IRibbonControl control)
        {
            _ribbon?.HideColumn_Click(control);
        }

        // UnhideRow
        public void UnhideRow_Click(IRibbonControl control)
        {
            _ribbon?.UnhideRow_Click(control);
        }

        // UnhideColumn
        public void UnhideColumn_Click(IRibbonControl control)
        {
            _ribbon?.UnhideColumn_Click(control);
        }

        // ExpandAllRows
        public void ExpandAllRows_Click(IRibbonControl control)
        {
            _ribbon?.ExpandAllRows_Click(control);
        }

        // ExpandAllColumns
        public void ExpandAllColumns_Click(IRibbonControl control)
        {
            _ribbon?.ExpandAllColumns_Click(control);
        }

        // CollapseAllRows
        public void CollapseAllRows_Click(IRibbonControl control)
        {
            _ribbon?.CollapseAllRows_Click(control);
        }

        // CollapseAllColumns
        public void CollapseAllColumns_Click(IRibbonControl control)
        {
            _ribbon?.CollapseAllColumns_Click(control);
        }

        // ProperHide
        public void ProperHide_Click(IRibbonControl control)
        {
            _ribbon?.ProperHide_Click(control);
        }

        // CopyRowColumnInfo
        public void CopyRowColumnInfo_Click(IRibbonControl control)
        {
            _ribbon?.CopyRowColumnInfo_Click(control);
        }

        // PasteRowColumnInfo
        public void PasteRowColumnInfo_Click(IRibbonControl control)
        {
            _ribbon?.PasteRowColumnInfo_Click(control);
        }

        // QuickSave
        public void QuickSave_Click(IRibbonControl control)
        {
            _ribbon?.QuickSave_Click(control);
        }

        // QuickSaveAll
        public void QuickSaveAll_Click(IRibbonControl control)
        {
            _ribbon?.QuickSaveAll_Click(control);
        }

        // QuickSaveAs
        public void QuickSaveAs_Click(IRibbonControl control)
        {
            _ribbon?.QuickSaveAs_Click(control);
        }

        // Reopen
        public void Reopen_Click(IRibbonControl control)
        {
            _ribbon?.Reopen_Click(control);
        }

        // DeleteCommentsNotes
        public void DeleteCommentsNotes_Click(IRibbonControl control)
        {
            _ribbon?.DeleteCommentsNotes_Click(control);
        }

        // License
        public void License_Click(IRibbonControl control)
        {
            _ribbon?.License_Click(control);
        }

        public string License_GetLabel(IRibbonControl control)
        {
            return _ribbon?.License_GetLabel(control) ?? "Activate";
        }

        public bool Button_GetEnabled(IRibbonControl control)
        {
            // With no ribbon, every button that uses this callback reports disabled.
            return _ribbon?.Button_GetEnabled(control) ?? false;
        }

        #endregion

        #region Super Find Text Pane (VBA-style external window embed)

        /// <summary>
        /// Toggles the SuperFind pane. Uses VBA-style external window embedding
        /// via SetParent() when possible, with native excel.exe window expansion.
        /// </summary>
        public void ToggleSuperFindPane()
        {
            try
            {
                if (_superFindHostForm == null || _superFindHostForm.IsDisposed)
                {
                    // First time: create and embed
                    CreateSuperFindPane();
                    // The pane is created visible, so the flag is set after CreateSuperFindPane
                    // returns. If creation throws, the flag keeps its old value.
                    _superFindVisible = true;
                }
                else
                {
                    // Visibility is flipped before the form is shown or hidden.
                    // AdjustExcelWorkarea, further down, reads this flag to decide whether to
                    // shrink the sheet windows or give their width back.
                    _superFindVisible = !_superFindVisible;
                    _superFindHostForm.Visible = _superFindVisible;
                    if (_superFindVisible)
                    {
                        // Re-show: force a resize to recalculate layout.
                        // If the active workbook changed, re-point the pane at its
                        // XLDESK window first (new workbooks get their own window).
                        var newDesk = GetActiveXlDeskHwnd();
                        if (newDesk != IntPtr.Zero && newDesk != _xlDeskHwnd)
                        {
                            MigrateSuperFindPane(newDesk);
                            // Migration positions the panel and resizes the workarea itself, so
                            // returning here keeps AdjustExcelWorkarea from running twice.
                            return; // Migration re-sizes empty panel
                        }
                        PositionSuperFindPane();
                    }
                }

                // Always re-sync the workarea width with the pane's visibility
                AdjustExcelWorkarea();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Super Find: {ex.Message}", "Velrinex Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates the SuperFind pane using VBA-style external window embedding:
        /// 1. Gets the active XLDESK window (Excel's main desk window)
        /// 2. Creates a borderless Form (host)
        /// 3. Calls SetParent() to embed Form into XLDESK
        /// 4. Positions the panel at the right edge
        /// </summary>
        private void CreateSuperFindPane()
        {
            // Opt into per-monitor DPI awareness so the process sees native pixel coordinates;
            // MoveWindow operates in the process's coordinate system and needs physical pixels.
            // Falls back to system DPI awareness if the shcore call is unavailable.
            try { SetProcessDpiAwareness(2); } catch { try { SetProcessDPIAware(); } catch { } }

            // The desk handle is stored before the form is parented, because both
            // PositionSuperFindPane and GetSuperFindPanelWidth read _xlDeskHwnd.
            _xlDeskHwnd = GetActiveXlDeskHwnd();
            if (_xlDeskHwnd == IntPtr.Zero)
                throw new InvalidOperationException("Could not find Excel desk window (XLDESK).");

            // Create the content
            _superFindControl = new SuperFindControl();
            var superFindService = new SuperFindService(_excelApp);
            _superFindControl.Initialize(superFindService);
            _superFindControl.Dock = DockStyle.Fill;

            // Create borderless host form — non-resizable so it acts like a fixed side panel
            _superFindHostForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                BackColor = System.Drawing.Color.White,
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = System.Drawing.SystemFonts.MessageBoxFont
            };
            _superFindHostForm.Controls.Add(_superFindControl);

            // Create and embed using SetParent
            _superFindHostForm.Show();
            // The form is shown before SetParent so that its handle exists. After re-parenting,
            // its coordinates are relative to the desk's client area.
            SetParent(_superFindHostForm.Handle, _xlDeskHwnd);

            // Position and resize
            PositionSuperFindPane();

            // Use a timer to track resize events and keep the panel positioned
            _repositionTimer = new System.Windows.Forms.Timer { Interval = 150 };
            _repositionTimer.Tick += SuperFindReposition_Tick;
            _repositionTimer.Start();
        }

        /// <summary>
        /// Gets the per-monitor panel width for the pane via GetDpiForWindow on the XLDESK.
        /// Falls back to Graphics.FromHwnd(IntPtr.Zero) when the XLDESK DPI is unavailable,
        /// then to a 96-DPI constant. Result is physical pixels in both cases.
        /// </summary>
        private int GetSuperFindPanelWidth()
        {
            try
            {
                if (_xlDeskHwnd != IntPtr.Zero && IsWindow(_xlDeskHwnd))
                {
                    uint xlDPI = GetDpiForWindow(_xlDeskHwnd);
                    // Values below 96 are treated as unavailable, for example 0 when the call
                    // fails, and fall through to the screen DPI. At 144 DPI the width is 320 * 144
                    // / 96 = 480 px.
                    if (xlDPI >= 96)
                        return (int)(SuperFindPanelWidth * (uint)xlDPI / 96u);
                }
            }
            catch { }
            try
            {
                // This scales by the primary screen DPI. At 120 DPI the width is 320 * 120 / 96 =
                // 400 px. If even this fails, the unscaled 320 is used.
                using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                    return (int)(SuperFindPanelWidth * g.DpiX / 96f);
            }
            catch { return SuperFindPanelWidth; }
        }

        /// <summary>
        /// Gets the active XLDESK HWND: finds the XLDESK child of the active window,
        /// falling back to the application's main window.
        /// </summary>
        private IntPtr GetActiveXlDeskHwnd()
        {
            try
            {
                IntPtr activeWindowHwnd = IntPtr.Zero;
                try
                {
                    Excel.Window aw = _excelApp.ActiveWindow;
                    if (aw != null) activeWindowHwnd = new IntPtr(aw.Hwnd);
                }
                catch { }

                // Falls back to the application's main window when there is no active window, for
                // example when no workbook is open, or when its handle is no longer a live window.
                if (activeWindowHwnd == IntPtr.Zero || !IsWindow(activeWindowHwnd))
                    activeWindowHwnd = new IntPtr(_excelApp.Hwnd);

                if (activeWindowHwnd == IntPtr.Zero || !IsWindow(activeWindowHwnd))
                    return IntPtr.Zero;

                // Returns only the first XLDESK child. Zero means none was found, and callers
                // treat zero as "do nothing".
                return FindWindowEx(activeWindowHwnd, IntPtr.Zero, "XLDESK", null);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Positions the SuperFind panel at the right edge of the XLDESK window.
        /// </summary>
        private void PositionSuperFindPane()
        {
            try
            {
                if (_superFindHostForm == null || _superFindHostForm.IsDisposed) return;
                if (_xlDeskHwnd == IntPtr.Zero || !IsWindow(_xlDeskHwnd)) return;

                if (GetClientRect(_xlDeskHwnd, out RECT clientRect))
                {
                    int deskWidth = clientRect.Right - clientRect.Left;
                    int deskHeight = clientRect.Bottom - clientRect.Top;
                    int panelW = GetSuperFindPanelWidth();

                    // The width used for this layout is remembered so the timer can detect a DPI
                    // change later.
                    _lastPanelWidth = panelW;

                    // Form is a child of XLDESK, so its origin is XLDESK's origin.
                    // No screen→client conversion needed — just anchor to the top-right.
                    MoveWindow(_superFindHostForm.Handle,
                        deskWidth - panelW, 0,
                        panelW, deskHeight, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves the SuperFind panel into another XLDESK window (e.g. after a workbook switch)
        /// and gives the window it leaves its full width back.
        /// </summary>
        private void MigrateSuperFindPane(IntPtr newDesk)
        {
            try
            {
                if (_superFindHostForm == null || _superFindHostForm.IsDisposed) return;

                // The old desk is captured before the field is overwritten. That way the window
                // the panel leaves gets its full width back, and the new desk gets the reduced
                // width.
                var oldDesk = _xlDeskHwnd;
                _xlDeskHwnd = newDesk;

                // Reclaim workarea on the window the panel is leaving
                if (oldDesk != IntPtr.Zero && oldDesk != newDesk && IsWindow(oldDesk))
                    AdjustWorkareaIn(oldDesk, false);

                SetParent(_superFindHostForm.Handle, newDesk);
                // Clearing the remembered rectangle makes the next timer tick see a change and lay
                // out the panel again in the new desk, even if the new desk has the same size as
                // the old one.
                _lastDeskRect = default(RECT);
                PositionSuperFindPane();
                AdjustExcelWorkarea();
            }
            catch { }
        }

        /// <summary>
        /// Resizes EXCEL7 signature windows under XLDESK so they don't overlap the side panel.
        /// </summary>
        private void AdjustExcelWorkarea()
        {
            AdjustWorkareaIn(_xlDeskHwnd, _superFindVisible);
        }

        /// <summary>
        /// Resizes EXCEL7 signature windows under the specified XLDESK window,
        /// optionally making room (panel visible) or reclaiming space (panel hidden).
        /// </summary>
        private void AdjustWorkareaIn(IntPtr deskHwnd, bool makeRoom)
        {
            try
            {
                if (deskHwnd == IntPtr.Zero || !IsWindow(deskHwnd)) return;

                IntPtr hWndChild = IntPtr.Zero;
                while (true)
                {
                    // Passing the previous child as the "after" argument walks every EXCEL7
                    // sibling in turn. The loop ends when FindWindowEx returns zero.
                    hWndChild = FindWindowEx(deskHwnd, hWndChild, "EXCEL7", null);
                    if (hWndChild == IntPtr.Zero) break;

                    // The desk size is read again for each child, so each one is sized to the
                    // current desk.
                    if (GetClientRect(deskHwnd, out RECT parentRect))
                    {
                        int parentW = parentRect.Right - parentRect.Left;
                        int parentH = parentRect.Bottom - parentRect.Top;
                        if (makeRoom)
                            MoveWindow(hWndChild, 0, 0, parentW - GetSuperFindPanelWidth(), parentH, true);
                        else
                            MoveWindow(hWndChild, 0, 0, parentW, parentH, true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Timer callback: detects context switches and XLDESK resize events.
        /// </summary>
        private void SuperFindReposition_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_superFindHostForm == null || _superFindHostForm.IsDisposed)
                {
                    // The timer stops itself once the host form is gone, so ticks do not keep
                    // running after the pane has been disposed.
                    _repositionTimer?.Stop();
                    return;
                }

                if (_superFindVisible)
                {
                    // Switch detection runs first: if the live active XLDESK differs
                    // from the one the panel is embedded in, move the panel there.
                    IntPtr newDesk = GetActiveXlDeskHwnd();
                    if (newDesk != IntPtr.Zero && newDesk != _xlDeskHwnd)
                    {
                        MigrateSuperFindPane(newDesk);
                        return; // Migration handler already sizes the panel
                    }

                    // Same-window resize path (user dragging the splitter, etc.)
                    if (_xlDeskHwnd == IntPtr.Zero || !IsWindow(_xlDeskHwnd))
                        return;

                    if (!GetClientRect(_xlDeskHwnd, out RECT clientRect))
                        return;

                    // Re-layout runs only when the desk rectangle or the panel width has changed
                    // since the last pass. Checking the width as well catches a DPI change when
                    // the window moves to another monitor, where the desk size may stay the same
                    // but the panel must be rescaled.
                    if (clientRect.Left == _lastDeskRect.Left &&
                        clientRect.Top == _lastDeskRect.Top &&
                        clientRect.Right == _lastDeskRect.Right &&
                        clientRect.Bottom == _lastDeskRect.Bottom &&
                        GetSuperFindPanelWidth() == _lastPanelWidth)
                        return; // No change

                    _lastDeskRect = clientRect;
                    PositionSuperFindPane();
                    AdjustExcelWorkarea();
                }
            }
            catch { }
        }

        // Last seen XLDESK client rectangle and panel width, for resize detection.
        private RECT _lastDeskRect;
        private int _lastPanelWidth;

        /// <summary>
        /// Cleanup the SuperFind pane — release references, close host form.
        /// </summary>
        private void CleanupSuperFindPane()
        {
            try
            {
                _repositionTimer?.Stop();
                _repositionTimer?.Dispose();
                _repositionTimer = null;
                // Visibility is cleared before the workarea call, so the sheet windows get their
                // full width back instead of staying narrowed.
                _superFindVisible = false;

                // Reclaim workarea on the window the panel is actually closing from
                AdjustExcelWorkarea();

                // Close and Dispose are skipped when the form was already disposed, for example
                // when it was torn down together with its parent window.
                if (_superFindHostForm != null && !_superFindHostForm.IsDisposed)
                {
                    _superFindHostForm.Close();
                    _superFindHostForm.Dispose();
                }
                _superFindHostForm = null;
                _superFindControl = null;
            }
            catch { }
        }

        #endregion

        // Dispatches a shortcut command to the matching public "<command>_Click" callback
        private void DispatchShortcut(string command)
        {
            try
            {
                // Shortcut command names map to callbacks by naming convention. "ZoomIn" calls
                // ZoomIn_Click. An unknown name finds no method and is ignored.
                var methodName = command + "_Click";
                var method = this.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                if (method != null)
                {
                    // The callbacks expect an IRibbonControl. A null is passed because a shortcut
                    // has no ribbon control, so the handlers must accept a null control.
                    method.Invoke(this, new object[] { null });
                }
            }
            catch (Exception)
            {
            }
        }

        #region Application Events

        private void ExcelApp_WorkbookOpen(Excel.Workbook workbook)
        {
            try
            {
                _settingsManager.SetString("Runtime.CurrentWorkbook", workbook.Name);
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_WorkbookBeforeClose(Excel.Workbook workbook, ref bool cancel)
        {
            try
            {
                bool canClose = true;
                try
                {
                    // If no ribbon exists, the close is allowed. Any exception thrown while
                    // clearing also leaves canClose true.
                    canClose = _ribbon?.AutoClearVisualizationForWorkbook(workbook?.Name) ?? true;
                }
                catch { }

                if (!canClose)
                {
                    // The close is cancelled while a visualization for this workbook is still
                    // running. Settings are not saved on this path.
                    cancel = true;
                    try { _excelApp.StatusBar = "Velrinex — a visualization is still running; wait or cancel it, then close again."; } catch { }
                    return;
                }

                _settingsManager?.Save();
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_WorkbookBeforeSave(Excel.Workbook workbook, bool saveAsUI, ref bool cancel)
        {
            try
            {
                bool canSave = true;
                try
                {
                    canSave = _ribbon?.AutoClearVisualizationForWorkbook(workbook?.Name) ?? true;
                }
                catch { }

                if (!canSave)
                {
                    // Cancelling keeps the save from going ahead while a visualization is still
                    // running. The status bar message tells the user to try again.
                    cancel = true;
                    try { _excelApp.StatusBar = "Velrinex — a visualization is still running; wait or cancel it, then save again."; } catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_SheetActivate(object sheet)
        {
            try
            {
                // Chart sheets also raise this event. Only worksheets update the stored sheet
                // name.
                var ws = sheet as Excel.Worksheet;
                if (ws != null)
                {
                    _settingsManager.SetString("Runtime.CurrentSheet", ws.Name);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_SheetDeactivate(object sheet)
        {
        }

        private void ExcelApp_SheetSelectionChange(object sheet, Excel.Range target)
        {
            try
            {
                // Refresh ribbon state (e.g. VisualizationScope toggle pressed-state)
                _ribbon?.OnSelectionChanged(target);

                // Auto-Trace on selection change
                if (_auditService != null && target != null)
                {
                    // Tracing on selection runs only when at least one auto-trace direction is
                    // switched on, so plain selection changes stay cheap.
                    if (_auditService.IsAutoTracePrecedentsEnabled || _auditService.IsAutoTraceDependentsEnabled)
                    {
                        _auditService.AutoTraceOnSelectionChange(target);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_SheetChange(object sheet, Excel.Range target)
        {
            try
            {
                // Auto-Color: Recolor cells when new input is entered.
                if (target == null) return;
                var autoColorMode = SettingsManager.Instance.GetString("Colors.AutoColor.Behavior.OnEntry", "");
                // Only the exact string "true" turns on recolour-on-entry. A missing setting gives
                // "", which leaves the feature off.
                if (autoColorMode != "true") return;

                // Skip recoloring for large ranges.
                int entered = 0;
                // If the cell count cannot be read, no recolouring happens. Ranges larger than 100
                // cells, such as large pastes or fills, are skipped as well.
                try { entered = target.Cells.Count; } catch { return; }
                if (entered > 100) return;

                // Only the latest change is kept. Edits that arrive within the debounce window
                // replace the earlier target instead of queuing up.
                _autoColorPendingTarget = target;

                if (_autoColorTimer == null)
                {
                    _autoColorTimer = new System.Windows.Forms.Timer { Interval = 300 };
                    _autoColorTimer.Tick += (s, ev) =>
                    {
                        // The timer is stopped first so the action runs once for each burst of
                        // edits. The pending target is then cleared so it is not applied twice.
                        _autoColorTimer.Stop();
                        try
                        {
                            var pending = _autoColorPendingTarget;
                            _autoColorPendingTarget = null;
                            if (pending != null)
                            {
                                _ribbon?.GetFormatCycleService()?.ApplyAutoColor(pending, ColorPalette);
                            }
                        }
                        catch (Exception) { }
                    };
                }

                // Restarting the timer on every change resets the 300 ms wait, so recolouring
                // happens 300 ms after the last edit.
                _autoColorTimer.Stop();
                _autoColorTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        private Excel.Range _autoColorPendingTarget;
        private System.Windows.Forms.Timer _autoColorTimer;
        private System.Windows.Forms.Timer _ribbonInvalidateTimer;

        private void ExcelApp_WindowActivate(Excel.Workbook workbook, Excel.Window window)
        {
            try
            {
                // Debounced ribbon invalidation: KeyTips, button enabled states,
                // and the SuperFind availability all depend on the active window/workbook,
                // but these events fire in bursts — a 150ms debounce collapses them to one refresh.
                if (_ribbonInvalidateTimer == null)
                {
                    _ribbonInvalidateTimer = new System.Windows.Forms.Timer { Interval = 150 };
                    _ribbonInvalidateTimer.Tick += (s, ev) =>
                    {
                        _ribbonInvalidateTimer.Stop();
                        try { _ribbon?.InvalidateRibbon(); } catch { }
                    };
                }
                // Stopping and then starting the timer restarts the 150 ms window. A burst of
                // activations gives one ribbon refresh, 150 ms after the last one.
                _ribbonInvalidateTimer.Stop();
                _ribbonInvalidateTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        private void ExcelApp_WindowDeactivate(Excel.Workbook workbook, Excel.Window window)
        {
        }

        #endregion

        /// <summary>
        /// This matches the Win32 RECT layout that GetClientRect fills in. Field order and int
        /// width must stay as they are for marshalling.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
