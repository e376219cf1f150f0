/*
 * Pastes the clipboard onto PowerPoint's current slide as an embedded object, falling back to a
 * plain paste, and reports other failures in a message box.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Velrinex.Core;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        private void PasteEmbeddedToPowerPoint()
        {
            dynamic pptApp = GetPowerPointApp();
            // With no PowerPoint instance or slide, the method returns silently.
            if (pptApp == null) return;

            try
            {
                dynamic currentSlide = GetCurrentSlide(pptApp);
                if (currentSlide == null) return;

                try
                {
                    // Link 0 embeds a copy instead of linking to the source.
                    currentSlide.Shapes.PasteSpecial(DataType: ppPasteOLEObject, Link: 0);
                }
                catch
                {
                    // Any PasteSpecial failure falls back here; an error in this paste reaches the
                    // outer catch.
                    currentSlide.Shapes.Paste();
                }
                pptApp.Activate();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error pasting embedded object to PowerPoint: " + ex.Message,
                    "Velrinex - Export to PowerPoint",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
