using System.IO;
using Microsoft.Office.Core;
using Velrinex.Core.Settings;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Ribbon callback hub: owns the services, reads the selection and forwards each control
    /// to the service method that does its work. Shortcuts call the same callbacks with a null
    /// control. The callbacks of each job family stand in the ExcelRibbon.*.cs files beside this one.
    /// </summary>
    public partial class ExcelRibbon
    {
        private IRibbonUI _ribbonUI;
        private FormatCycleService _formatCycleService;
        private PowerToolsService _powerToolsService;
        private ChartService _chartService;
        private ExportService _exportService;
        private VisualizationService _visualizationService;
        private FileOptimizerService _fileOptimizerService;
        private PrepareToShareService _prepareToShareService;

        private static Excel.Application App => Globals.ThisAddIn?.ExcelApplication;

        /// <summary>
        /// The selected cells, or null when the selection is not a range (a chart or a shape).
        /// </summary>
        private static Excel.Range SelectedRange => App?.Selection as Excel.Range;

        private FormatCycleService FormatCycles
        {
            get
            {
                if (_formatCycleService == null)
                {
                    _formatCycleService = new FormatCycleService(App);
                    _formatCycleService.LoadCyclesFromSettings(SettingsManager.Instance);
                }
                return _formatCycleService;
            }
        }

        private PowerToolsService PowerTools => _powerToolsService ?? (_powerToolsService = new PowerToolsService(App));

        private ChartService Charts => _chartService ?? (_chartService = new ChartService(App));

        private ExportService Export => _exportService ?? (_exportService = new ExportService(App));

        private VisualizationService Visualization => _visualizationService ?? (_visualizationService = new VisualizationService(App));

        private FileOptimizerService FileOptimizer => _fileOptimizerService ?? (_fileOptimizerService = new FileOptimizerService(App));

        private PrepareToShareService PrepareToShare => _prepareToShareService ?? (_prepareToShareService = new PrepareToShareService(App));

        /// <summary>
        /// The ribbon XML (ExcelRibbon.xml, embedded in the assembly).
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            using (var stream = typeof(ExcelRibbon).Assembly.GetManifestResourceStream("Velrinex.Excel.Ribbon.ExcelRibbon.xml"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Keeps the ribbon Office hands over, to refresh its controls later.
        /// </summary>
        public void Ribbon_OnLoad(IRibbonUI ribbonUI)
        {
            _ribbonUI = ribbonUI;
        }

        /// <summary>
        /// Asks Office to query every control's state again.
        /// </summary>
        public void InvalidateRibbon()
        {
            _ribbonUI?.Invalidate();
        }

        /// <summary>
        /// The format cycle service the add-in's recolour-on-entry uses.
        /// </summary>
        public FormatCycleService GetFormatCycleService()
        {
            return FormatCycles;
        }
    }
}
