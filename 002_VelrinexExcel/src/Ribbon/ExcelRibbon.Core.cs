using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Velrinex.Core.Dialogs;
using Velrinex.Core.Licensing;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        /// <summary>
        /// Remembers the selection as a copy source and refreshes the visualization scope toggle.
        /// </summary>
        public void OnSelectionChanged(Excel.Range target)
        {
            try
            {
                PowerTools.TrackSelectionForCopy(target);
                _ribbonUI?.InvalidateControl("VizScopeWorkbook");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the fills a visualization painted on this workbook before it is saved or
        /// closed; true when the save or close may go ahead.
        /// </summary>
        public bool AutoClearVisualizationForWorkbook(string workbookName)
        {
            try
            {
                if (_visualizationService != null && _visualizationService.HasVisualizationOn(workbookName))
                    _visualizationService.ClearVisualization();
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// The feature controls work only with an active licence.
        /// </summary>
        public bool Button_GetEnabled(IRibbonControl control)
        {
            return LicenseManager.Instance.IsLicensed;
        }

        /// <summary>
        /// Shows or hides the Super Find pane.
        /// </summary>
        public void SuperFind_Click(IRibbonControl control)
        {
            try { Globals.ThisAddIn?.ToggleSuperFindPane(); } catch (Exception) { }
        }

        /// <summary>
        /// Asks for a licence key and activates it, or offers to deactivate an active licence.
        /// </summary>
        public void License_Click(IRibbonControl control)
        {
            try
            {
                var licenses = LicenseManager.Instance;
                if (licenses.IsLicensed)
                {
                    if (MessageBox.Show($"{licenses.StatusText}.\n\nDeactivate the licence on this computer?", "Velrinex Licence",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        licenses.Deactivate();
                }
                else
                {
                    string key = ColorPaletteEditorDialog.InputBox("Enter your licence key:", "Activate Velrinex");
                    if (string.IsNullOrWhiteSpace(key))
                        return;
                    var result = licenses.Activate(key);
                    MessageBox.Show(result.Success ? "Velrinex is activated." : result.ErrorMessage, "Velrinex Licence",
                        MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                InvalidateRibbon();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// "Deactivate" while licensed, else "Activate".
        /// </summary>
        public string License_GetLabel(IRibbonControl control)
        {
            return LicenseManager.Instance.IsLicensed ? "Deactivate" : "Activate";
        }
    }
}
