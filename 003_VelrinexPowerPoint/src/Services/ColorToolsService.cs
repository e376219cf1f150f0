/*
 * Rewrites and inventories shape colours in a PowerPoint presentation through the Office interop
 * API. RecolorShapes swaps one exact colour for another on the fill, line and text of a shape
 * selection. FixGrayscale does the freezing for a selection and FreezeColors does it across all
 * slides through FreezeShapeColors: each colour is read and the same value written back, so it is
 * stored as a plain RGB value. ReformatView walks the slides and feeds font names, sizes, colours
 * and line weights into a FormattingInventory, with ColorToHex turning interop RGB integers into
 * hex strings. Shape and slide wrappers are released with Marshal.ReleaseComObject after use, and
 * most per-property failures are swallowed so one odd shape does not stop a pass.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Service for color transformation and formatting operations
    /// </summary>
    public class ColorToolsService
    {
        /// <summary>
        /// Recolors selected shapes by converting old color to new color
        /// </summary>
        public void RecolorShapes(ShapeRange shapeRange, Color oldColor, Color newColor)
        {
            // A null or empty selection is a no-op rather than an error.
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                // ToArgb puts alpha in the top byte; masking with 0xFFFFFF keeps only the 24
                // colour bits, e.g. opaque red 0xFFFF0000 becomes 0xFF0000, and that integer is
                // compared directly with the interop RGB values.
                int oldColorValue = oldColor.ToArgb() & 0xFFFFFF;
                int newColorValue = newColor.ToArgb() & 0xFFFFFF;

                // Interop collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    Shape shape = shapeRange[i];

                    // The fill test has no catch of its own, so an exception there passes through
                    // the finally to the outer catch and ends the loop for the remaining shapes;
                    // line and text failures are swallowed per shape.
                    try
                    {
                        // Recolor fill if present
                        if (shape.Fill != null && shape.Fill.ForeColor.RGB == oldColorValue)
                        {
                            // Only an exact match of the whole 24-bit value is replaced; near
                            // colours are left alone.
                            shape.Fill.ForeColor.RGB = newColorValue;
                        }

                        // Recolor line if present
                        if (shape.Line != null)
                        {
                            try
                            {
                                if (shape.Line.ForeColor.RGB == oldColorValue)
                                {
                                    shape.Line.ForeColor.RGB = newColorValue;
                                }
                            }
                            catch { }
                        }

                        // Recolor text if present
                        if (shape.TextFrame?.TextRange != null)
                        {
                            try
                            {
                                // The colour is read for the whole text range at once, and the
                                // whole range is set when it matches.
                                if (shape.TextFrame.TextRange.Font.Color.RGB == oldColorValue)
                                {
                                    shape.TextFrame.TextRange.Font.Color.RGB = newColorValue;
                                }
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        // The wrapper returned by shapeRange[i] is released each iteration,
                        // including when the body throws.
                        if (shape != null)
                            Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers see a single ApplicationException type, with the interop error kept as
                // InnerException.
                throw new ApplicationException("Error recoloring shapes", ex);
            }
        }

        /// <summary>
        /// Forces colors to their current state (prevents theme colors from changing)
        /// </summary>
        public void FreezeColors(Presentation presentation)
        {
            // Unlike the selection methods, a null presentation is treated as a caller error.
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            try
            {
                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes != null)
                    {
                        foreach (Shape shape in slide.Shapes)
                        {
                            try
                            {
                                // Each shape is frozen on its own; an error from one shape is
                                // dropped and the walk moves on.
                                FreezeShapeColors(shape);
                            }
                            catch (Exception ex)
                            {
                                // Continue on individual shape errors
                            }
                            finally
                            {
                                if (shape != null)
                                    Marshal.ReleaseComObject(shape);
                            }
                        }

                        // The slide wrapper is released only inside this branch, after all of its
                        // shapes have been processed and released.
                        if (slide != null)
                            Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error freezing colors", ex);
            }
        }

        /// <summary>
        /// Fixes grayscale appearance caused by theme colors
        /// </summary>
        public void FixGrayscale(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    Shape shape = shapeRange[i];

                    try
                    {
                        // Freeze fill color
                        if (shape.Fill != null)
                        {
                            try
                            {
                                // The colour is captured before Solid() changes the fill type, so
                                // the colour shown beforehand is the one written back.
                                int fillColor = shape.Fill.ForeColor.RGB;
                                shape.Fill.Solid();
                                shape.Fill.ForeColor.RGB = fillColor;
                            }
                            catch { }
                        }

                        // Freeze line color
                        if (shape.Line != null)
                        {
                            try
                            {
                                int lineColor = shape.Line.ForeColor.RGB;
                                // Writing back the value just read is the freezing step; the
                                // colour itself does not change.
                                shape.Line.ForeColor.RGB = lineColor;
                            }
                            catch { }
                        }

                        // Freeze text color
                        if (shape.TextFrame?.TextRange?.Font != null)
                        {
                            try
                            {
                                // One colour for the whole text range is written back here,
                                // whereas FreezeShapeColors writes it per paragraph.
                                int textColor = shape.TextFrame.TextRange.Font.Color.RGB;
                                shape.TextFrame.TextRange.Font.Color.RGB = textColor;
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        if (shape != null)
                            Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error fixing grayscale", ex);
            }
        }

        /// <summary>
        /// Analyzes current formatting and returns inventory
        /// </summary>
        public FormattingInventory ReformatView(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            // The inventory is returned only if the whole walk finishes; a failure enumerating
            // slides discards it and throws ApplicationException.
            var inventory = new FormattingInventory();

            try
            {
                foreach (Slide slide in presentation.Slides)
                {
                    if (slide?.Shapes != null)
                    {
                        // SlideIndex is the slide's current 1-based position and tags every entry
                        // recorded for its shapes.
                        int slideIndex = slide.SlideIndex;

                        foreach (Shape shape in slide.Shapes)
                        {
                            try
                            {
                                // AnalyzeShapeFormatting already swallows its own exceptions, so
                                // this catch rarely sees anything from it.
                                AnalyzeShapeFormatting(shape, slideIndex, inventory);
                            }
                            catch (Exception ex)
                            {
                                // Continue on individual shape errors
                            }
                            finally
                            {
                                if (shape != null)
                                    Marshal.ReleaseComObject(shape);
                            }
                        }

                        if (slide != null)
                            Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error analyzing formatting", ex);
            }

            return inventory;
        }

        // Private helper methods

        private void FreezeShapeColors(Shape shape)
        {
            if (shape == null)
                return;

            try
            {
                // Freeze fill
                if (shape.Fill != null)
                {
                    try
                    {
                        int fillColor = shape.Fill.ForeColor.RGB;
                        shape.Fill.Solid();
                        shape.Fill.ForeColor.RGB = fillColor;
                    }
                    catch { }
                }

                // Freeze line
                if (shape.Line != null)
                {
                    try
                    {
                        int lineColor = shape.Line.ForeColor.RGB;
                        shape.Line.ForeColor.RGB = lineColor;
                    }
                    catch { }
                }

                // Freeze text
                if (shape.TextFrame?.TextRange != null)
                {
                    try
                    {
                        // Each paragraph item gets its own colour read and written back; a failure
                        // on any paragraph stops the rest of that shape's text.
                        foreach (TextRange paragraph in shape.TextFrame.TextRange.Paragraphs())
                        {
                            int textColor = paragraph.Font.Color.RGB;
                            paragraph.Font.Color.RGB = textColor;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }
        }

        /// <summary>
        /// Records one shape's font name, font size, text colour, fill colour, line colour and line
        /// weight; each is guarded on its own so a failing property skips only itself, except that
        /// line colour and weight share one guard.
        /// </summary>
        private void AnalyzeShapeFormatting(Shape shape, int slideNumber, FormattingInventory inventory)
        {
            if (shape == null || inventory == null)
                return;

            try
            {
                // Analyze text properties
                if (shape.TextFrame?.TextRange != null)
                {
                    try
                    {
                        TextRange textRange = shape.TextFrame.TextRange;

                        try
                        {
                            string fontName = textRange.Font.Name;
                            if (!string.IsNullOrEmpty(fontName))
                            {
                                inventory.AddFont(fontName, slideNumber);
                            }
                        }
                        catch { }

                        try
                        {
                            // The size is truncated to whole points, e.g. 10.5 is recorded as 10;
                            // zero or negative results are skipped.
                            int fontSize = (int)textRange.Font.Size;
                            if (fontSize > 0)
                            {
                                inventory.AddFontSize(fontSize, slideNumber);
                            }
                        }
                        catch { }

                        try
                        {
                            int textRGB = textRange.Font.Color.RGB;
                            string hexColor = ColorToHex(textRGB);
                            // Text colour is recorded through AddFillColor, so it is tallied
                            // together with fill colours under the slide number.
                            inventory.AddFillColor(hexColor, slideNumber);
                        }
                        catch { }
                    }
                    catch { }
                }

                // Analyze fill
                if (shape.Fill != null)
                {
                    try
                    {
                        int fillRGB = shape.Fill.ForeColor.RGB;
                        string hexColor = ColorToHex(fillRGB);
                        inventory.AddFillColor(hexColor, slideNumber);
                    }
                    catch { }
                }

                // Analyze lines
                if (shape.Line != null)
                {
                    try
                    {
                        int lineRGB = shape.Line.ForeColor.RGB;
                        string hexColor = ColorToHex(lineRGB);
                        // Border colours and weights are added without a slide number, unlike
                        // fonts and fill colours.
                        inventory.AddBorderColor(hexColor);

                        // Weight is recorded only when positive; if reading the line colour
                        // throws, the weight is skipped too.
                        float lineWeight = (float)shape.Line.Weight;
                        if (lineWeight > 0)
                        {
                            inventory.AddBorderWeight(lineWeight);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }
        }

        /// <summary>
        /// Red is taken from the low byte and blue from the third byte; for example 0x336699 gives
        /// r 0x99, g 0x66, b 0x33 and the string #996633.
        /// </summary>
        private string ColorToHex(int rgb)
        {
            int r = (rgb & 0xFF);
            int g = ((rgb >> 8) & 0xFF);
            int b = ((rgb >> 16) & 0xFF);
            return $"#{r:X2}{g:X2}{b:X2}";
        }
    }
}
