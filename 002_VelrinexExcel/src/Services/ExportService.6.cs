using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Handles exporting Excel data to PowerPoint and other formats.
    /// </summary>
    public partial class ExportService
    {
        /// <summary>
        /// Pastes the range into the selected placeholder's slide, or the current slide, as a
        /// table; silently does nothing without a PowerPoint instance or slide, and reports other
        /// errors in a message box.
        /// </summary>
        private void PasteNativeTableToPowerPoint(Range range, Dictionary<string, string> linkMeta)
        {
            dynamic pptApp = GetPowerPointApp();
            if (pptApp == null) return;

            try
            {
                // Capture selection target
                ShapeReplacementTarget target = TryGetShapeReplacementTarget(pptApp);

                // Determine destination slide
                dynamic slide = target?.Slide ?? GetCurrentSlide(pptApp);
                if (slide == null) return;

                dynamic shp = null;

                // Paste into destination
                shp = PasteFormattedTable(slide, range);

                try
                {
                    // Resets Excel's copy mode after the paste; a failure here is ignored so the
                    // pasted table is still processed.
                    _excelApp.CutCopyMode = XlCutCopyMode.xlCopy;
                }
                catch { /* ignore if Excel threw */ }

                if (shp != null)
                {
                    // Normalize outline just in case
                    try { shp.Line.Visible = 0; } catch { }
                    // Each outline property is set separately so one unsupported setting doesn't
                    // skip the others.
                    try { shp.Line.Weight = 0; } catch { }
                    try { shp.Line.Transparency = 1f; } catch { }

                    // Resize pasted table to fit the selected target
                    if (target != null)
                    {
                        // Stretch happens before deletion because it reads the target's bounds.
                        StretchShapeToTarget(shp, target);

                        // Delete the drawn target shape so it doesn't linger
                        DeleteReplacementTarget(target);
                    }

                    // Write metadata if any
                    if (linkMeta != null)
                    {
                        // Tags are only written when link metadata is given; a failed tag is
                        // skipped and the rest still written.
                        foreach (var kv in linkMeta)
                        {
                            try { shp.Tags.Add(kv.Key, kv.Value); } catch { }
                        }
                        try { shp.Tags.Add("FT_PasteMode", "NATIVE_TABLE"); } catch { }
                    }
                }

                // Keep selection visible to user
                pptApp.Activate();
            }
            catch (Exception ex)
            {
                // Any failure, including after the paste, is shown to the user instead of
                // propagating.
                MessageBox.Show($"Error exporting table to PowerPoint: {ex.Message}",
                    "Velrinex - Export to PowerPoint",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }

}
