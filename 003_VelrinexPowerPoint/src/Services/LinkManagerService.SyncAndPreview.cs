/*
 * Marks a stored run of characters inside a PowerPoint shape, taking the text from a table cell or
 * from the shape's own text frame, using start and length read from indexed tags under a run
 * prefix. ResolveRunRange turns the stored position, last value and paragraph index into the range
 * actually marked. The run's original font color, underline and highlight, plus the resolved start
 * and length, are written as shape tags under a cache prefix before any formatting changes. The
 * highlight color is applied, or, if that fails, underline and color 26367. COM failures end the
 * method or skip a step without raising.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {
        private void ApplyHighlightToRun(Shape shape, Dictionary<string, string> tags,
            string runPrefix, int color, string cachePrefix)
        {
            string startStr = GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TEXTSTART");
            string lenStr = GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TEXTLENGTH");

            // Characters positions are 1-based, so a zero, negative or unparsable start or length
            // leaves the shape untouched.
            if (!int.TryParse(startStr, out int start) || start <= 0) return;
            if (!int.TryParse(lenStr, out int len) || len <= 0) return;

            int tableRow = 0, tableCol = 0;
            // Missing or unparsable cell coordinates stay 0, which sends the lookup to the shape's
            // own text frame below.
            int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TABLEROW"), out tableRow);
            int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TABLECOL"), out tableCol);

            dynamic textRange;

            try
            {
                if (tableRow > 0 && tableCol > 0 && shape.HasTable == MsoTriState.msoTrue)
                {
                    textRange = shape.Table.Cell(tableRow, tableCol).Shape.TextFrame.TextRange;
                }
                else if (shape.HasTextFrame == MsoTriState.msoTrue)
                {
                    textRange = shape.TextFrame.TextRange;
                }
                else return;
            }
            catch { return; }

            string lastValue = GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "LASTVALUE");
            int paragraphIndex = -1;
            int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "PARAGRAPHINDEX"),
                out paragraphIndex);

            // Paragraph index stays -1 when the tag is absent or unparsable; a null result means
            // no run is marked.
            var result = ResolveRunRange(textRange, start, len,
                lastValue, paragraphIndex);

            if (result == null) return;

            start = result.Item1;
            len = result.Item2;

            dynamic chars;
            try
            {
                chars = textRange.Characters(start, len);
            }
            catch { return; }

            int origColor = 0;
            int origUnderline = 0;
            // -1 records that the highlight color could not be read.
            int origHighlight = -1;

            try
            {
                int origRgb = (int)chars.Font.Color.RGB;
                origColor = origRgb;
            }
            catch { }

            try
            {
                origUnderline = (int)chars.Font.Underline;
            }
            catch { }

            try
            {
                int origHighlightRgb = (int)chars.Font.Highlight.RGB;
                origHighlight = origHighlightRgb;
            }
            catch { }

            // Any underline value other than msoTrue or 0 is stored as 0.
            if (origUnderline != (int)MsoTriState.msoTrue &&
                origUnderline != 0)
            {
                origUnderline = 0;
            }
            // Underline with color 26367 is the fallback marking applied below, so such a run is
            // cached as color 0 without underline instead of storing the marker as its original
            // format.
            if (origUnderline == (int)MsoTriState.msoTrue && origColor == 26367)
            {
                origColor = 0;
                origUnderline = 0;
            }

            // Each tag write fails on its own without stopping the rest; the resolved start and
            // length are cached, not the raw tag values.
            try { shape.Tags.Add(cachePrefix + "OrigColor", origColor.ToString()); } catch { }
            try { shape.Tags.Add(cachePrefix + "OrigUnderline", origUnderline.ToString()); } catch { }
            try { shape.Tags.Add(cachePrefix + "OrigHighlight", origHighlight.ToString()); } catch { }
            try { shape.Tags.Add(cachePrefix + "Start", start.ToString()); } catch { }
            try { shape.Tags.Add(cachePrefix + "Len", len.ToString()); } catch { }

            bool highlightApplied = false;
            try
            {
                chars.Font.Highlight.RGB = color;
                highlightApplied = true;
            }
            catch { }

            // When the highlight cannot be set, underline and color 26367 mark the run, the same
            // pair detected above.
            if (!highlightApplied)
            {
                try
                {
                    chars.Font.Underline = MsoTriState.msoTrue;
                }
                catch { }

                try
                {
                    chars.Font.Color.RGB = 26367;
                }
                catch { }
            }
        }
    }
}
