/*
 * Pastes the chart on the clipboard into PowerPoint, either onto the slide of a shape chosen for
 * replacement or onto the current slide. It tries a plain Paste first, then falls back through
 * several PasteSpecial formats until one does not throw. With a replacement target, the pasted
 * shape is fitted to it and the target is removed. Supplied link metadata is written as tags on
 * the pasted shape, along with a native-chart marker. Failures are shown in message boxes instead
 * of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Velrinex.Excel.Services
{
    /// <summary>
    /// Service for exporting Excel charts to PowerPoint
    /// </summary>
    public partial class ExportService
    {
        /// <summary>
        /// linkMeta may be null, in which case no tags are written. If no PowerPoint application or
        /// slide is found, the method returns without any message.
        /// </summary>
        private void PasteChartToPowerPoint(Dictionary<string, string> linkMeta)
        {
            dynamic pptApp = GetPowerPointApp();
            if (pptApp == null) return;
            try
            {
                ShapeReplacementTarget shapeTarget = TryGetShapeReplacementTarget(pptApp);
                // A replacement target supplies its own slide; otherwise the current slide is
                // used.
                var slide = shapeTarget?.Slide ?? GetCurrentSlide(pptApp);
                if (slide == null) return;

                dynamic pastedShape = null;

                try
                {
                    dynamic shapes = slide.Shapes;
                    pastedShape = shapes.Paste();
                }
                catch
                {
                    // Each fallback runs only if the previous attempt threw. If the last
                    // PasteSpecial also throws, the outer catch reports the error.
                    try
                    {
                        dynamic shapes = slide.Shapes;
                        pastedShape = shapes.PasteSpecial(ppPasteOLEObject);
                    }
                    catch
                    {
                        try
                        {
                            dynamic shapes = slide.Shapes;
                            pastedShape = shapes.PasteSpecial(2);
                        }
                        catch
                        {
                            dynamic shapes = slide.Shapes;
                            pastedShape = shapes.PasteSpecial(1);
                        }
                    }
                }

                if (shapeTarget != null && pastedShape != null)
                {
                    try
                    {
                        // COM collections are one-based, so index 1 is the first shape in the
                        // pasted range.
                        dynamic gtPasted = pastedShape[1];
                        FitShapeToTargetPreserveAspect(gtPasted, shapeTarget);
                        // The target is deleted only after fitting succeeds, so a fitting failure
                        // leaves both shapes on the slide.
                        DeleteReplacementTarget(shapeTarget);
                    }
                    catch (Exception)
                    {
                        // If fitting fails, keep default pasted geometry.
                    }
                }

                if (linkMeta != null && pastedShape != null)
                {
                    try
                    {
                        dynamic graphicFrame = pastedShape[1];
                        foreach (var kv in linkMeta)
                        {
                            graphicFrame.Tags.Add(kv.Key, kv.Value);
                        }
                        graphicFrame.Tags.Add("FT_NativeChart", "true");
                        try { string n = graphicFrame.Name; } catch { }
                    }
                    catch (Exception tagEx)
                    {
                        // A tagging failure is only a warning, and the pasted chart stays on the
                        // slide.
                        MessageBox.Show($"Chart was pasted, but link tagging failed:\n\n{tagEx.Message}\n\nThe chart will be editable but won't be refreshable.",
                            "Velrinex - Export Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                // PowerPoint is activated only when nothing above escaped to the outer catch.
                pptApp.Activate();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error pasting chart to PowerPoint: " + ex.Message, "Velrinex - Export to PowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
