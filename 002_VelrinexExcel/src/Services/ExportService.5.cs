/*
 * Pastes the clipboard contents onto a PowerPoint slide and stores link metadata on the pasted
 * shape as tags. The slide comes from a shape-replacement target when one is found, and otherwise
 * from the current slide. When there is a target, the pasted shape is fitted to it and the target
 * is deleted. Paste formats are tried in order: enhanced metafile, then bitmap, then plain paste.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        #region Private Methods

        private void PasteImageToPowerPoint(Dictionary<string, string> linkMeta)
        {
            dynamic pptApp = GetPowerPointApp();

            // Returns without any message when no PowerPoint instance is obtained.
            if (pptApp == null)
                return;

            try
            {
                ShapeReplacementTarget replacementTarget = TryGetShapeReplacementTarget(pptApp);

                // Get the current slide
                dynamic currentSlide = replacementTarget?.Slide ?? GetCurrentSlide(pptApp);
                if (currentSlide == null)
                    return;

                // Try direct paste so the copied image keeps its source size and aspect ratio.
                dynamic pastedRange = null;
                try
                {
                    // ppPasteEnhancedMetafile
                    pastedRange = currentSlide.Shapes.PasteSpecial(DataType: 2);
                }
                catch
                {
                    // Falls back to a bitmap only if the metafile paste throws. If that also
                    // fails, a plain Paste is used, and any exception it raises reaches the outer
                    // catch.
                    try
                    {
                        // ppPasteBitmap
                        pastedRange = currentSlide.Shapes.PasteSpecial(DataType: 1);
                    }
                    catch
                    {
                        pastedRange = currentSlide.Shapes.Paste();
                    }
                }

                if (replacementTarget != null && pastedRange != null)
                {
                    try
                    {
                        // Shape ranges are indexed from 1, so this takes the first pasted shape.
                        dynamic pastedShape = pastedRange[1];
                        FitShapeToTargetPreserveAspect(pastedShape, replacementTarget);
                        // The target is deleted only after fitting succeeds. If fitting throws,
                        // the target stays on the slide and the error is silently ignored.
                        DeleteReplacementTarget(replacementTarget);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (pastedRange != null && linkMeta != null)
                {
                    try
                    {
                        dynamic shape = pastedRange[1];
                        foreach (KeyValuePair<string, string> tag in linkMeta)
                        {
                            // Each metadata pair becomes a tag on the shape. Tagging stops at the
                            // first failure, and any tags already added remain.
                            shape.Tags.Add(tag.Key, tag.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            "Image was pasted, but link tagging failed:\n\n" + ex.Message +
                            "\n\nThe shape will appear but won't be refreshable.",
                            "Velrinex - Export Warning",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }

                // PowerPoint automatically shows the pasted image
                pptApp.Activate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error pasting to PowerPoint: {ex.Message}",
                    "Velrinex - Export to PowerPoint",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        #endregion
    }
}
