using System;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;

namespace Velrinex.PowerPoint.DeckCheck.Fixes
{
    /// <summary>
    /// Shape lookup here mirrors the panel's navigation parsing: 1-based slide number plus the
    /// index after the first '.' in ShapeId.
    /// </summary>
    internal static class FixHelpers
    {
        public static PowerPointApp.Shape ResolveShape(PowerPointApp.Presentation pres,
            Velrinex.PowerPoint.Models.DeckCheckResult result)
        {
            if (pres == null || result == null || result.SlideNumber <= 0) return null;
            if (string.IsNullOrEmpty(result.ShapeId)) return null;
            // For an id "a.3.x" only "3" is used; a missing or non-numeric second segment gives
            // null.
            string[] parts = result.ShapeId.Split('.');
            if (parts.Length < 2) return null;
            int shapeIndex;
            if (!int.TryParse(parts[1], out shapeIndex)) return null;
            try
            {
                PowerPointApp.Slide slide = pres.Slides[result.SlideNumber];
                // An index outside the slide's current shape count resolves to null rather than
                // throwing.
                if (shapeIndex < 1 || shapeIndex > slide.Shapes.Count) return null;
                return slide.Shapes[shapeIndex];
            }
            catch { return null; }
        }

        /// <summary>
        /// Replace the char-range given by <paramref name="result"/>'s TextRange
        /// in its offending shape with <paramref name="replacement"/>.
        /// Returns false if the range or shape can't be resolved.
        /// </summary>
        public static bool ReplaceCharRange(PowerPointApp.Presentation pres,
            Velrinex.PowerPoint.Models.DeckCheckResult result, string replacement)
        {
            if (result?.TextRange == null || result.TextRange.Length <= 0) return false;
            PowerPointApp.Shape shape = ResolveShape(pres, result);
            if (shape == null) return false;
            try
            {
                if (shape.HasTextFrame != Office.MsoTriState.msoTrue) return false;
                // Replacing the text changes its length, so stored ranges of other findings on the
                // same shape may now point at different characters.
                shape.TextFrame2.TextRange.get_Characters(result.TextRange.StartChar,
                    result.TextRange.Length).Text = replacement ?? string.Empty;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the exact char-range the finding points at, so fix transforms
        /// can operate on the same substring the detector flagged. If the
        /// detector didn't supply a range, or the shape can't be resolved,
        /// returns null.
        /// </summary>
        public static string ReadCharRange(PowerPointApp.Presentation pres,
            Velrinex.PowerPoint.Models.DeckCheckResult result)
        {
            if (result?.TextRange == null || result.TextRange.Length <= 0) return null;
            PowerPointApp.Shape shape = ResolveShape(pres, result);
            if (shape == null) return null;
            try
            {
                if (shape.HasTextFrame != Office.MsoTriState.msoTrue) return null;
                // Callers compare against this text, so a range that shifted since detection reads
                // different characters and the fix transforms those.
                return shape.TextFrame2.TextRange.get_Characters(result.TextRange.StartChar,
                    result.TextRange.Length).Text;
            }
            catch { return null; }
        }
    }
}
