/*
 * Undoes a temporary colour, underline and highlight change on link text runs in a shape, using
 * original formatting cached in the shape's tags. ClearTextHighlights reads the counts of
 * external-link and page-reference runs and calls RestoreHighlightFromRun for each index. That
 * method finds the run in the shape's text or a table cell and re-checks its position through
 * ResolveRunRange, in case the text has shifted. It then writes back the cached formatting and
 * deletes the cache tags. The FT_HL_Text_Saved marker gates the whole process and is deleted only
 * after both loops finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.Core.Models;
using Velrinex.Core.Services;
using Velrinex.Core.Utilities;
using Velrinex.Core.Enums;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {
        // ====================================================================================
        // ClearTextHighlights: restore original colors/underline/highlight for temporarily
        // highlighted link runs (deletion mode visual cue).
        // ====================================================================================
        private void ClearTextHighlights(Shape shape, Dictionary<string, string> tags)
        {
            // Without the marker no original formatting was cached, so the method exits before
            // touching any text.
            if (!tags.ContainsKey("FT_HL_Text_Saved")) return;

            int textLinkCount = 0;
            // A missing or unparsable count leaves zero, which simply skips the matching loop
            // below.
            if (tags.ContainsKey("FT_TextLinkCount")) int.TryParse(tags["FT_TextLinkCount"], out textLinkCount);
            int pageRefCount = 0;
            if (tags.ContainsKey("FT_PageRefCount")) int.TryParse(tags["FT_PageRefCount"], out pageRefCount);

            // Restore external link highlights
            for (int i = 0; i < textLinkCount; i++)
            {
                // The run prefix addresses the link's own position tags, while the cache prefix
                // addresses the saved original formatting for the same index.
                RestoreHighlightFromRun(shape, tags,
                    string.Format("FT_TextLink_{0}_", i),
                    string.Format("FT_HL_TL_{0}_", i));
            }

            // Restore page ref highlights
            for (int i = 0; i < pageRefCount; i++)
            {
                RestoreHighlightFromRun(shape, tags,
                    string.Format("FT_PageRef_{0}_", i),
                    string.Format("FT_HL_PR_{0}_", i));
            }

            try { shape.Tags.Delete("FT_HL_Text_Saved"); } catch { }
        }

        private void RestoreHighlightFromRun(Shape shape, Dictionary<string, string> tags, string runPrefix, string cachePrefix)
        {
            int start = 0;
            int length = 0;
            // Tag lookups use upper-cased keys, while the deletions at the end of this method pass
            // the prefix in its original casing.
            int.TryParse(GetIndexedTagValue(tags, cachePrefix.ToUpperInvariant() + "START"), out start);
            int.TryParse(GetIndexedTagValue(tags, cachePrefix.ToUpperInvariant() + "LEN"), out length);
            // The cached highlight range takes precedence over the run's TEXTSTART/TEXTLENGTH
            // tags, which serve as the fallback. If neither source gives a positive start and
            // length, the run is skipped.
            if (start <= 0 || length <= 0)
            {
                int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TEXTSTART"), out start);
                int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TEXTLENGTH"), out length);
                if (start <= 0 || length <= 0) return;
            }

            int row = 0;
            int col = 0;
            int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TABLEROW"), out row);
            int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "TABLECOL"), out col);

            dynamic targetTextRange;
            try
            {
                // A table cell is used only when both the 1-based row and column are positive and
                // the shape really has a table. Otherwise the shape's own text frame is used, and
                // shapes with neither are skipped.
                if (row > 0 && col > 0 && shape.HasTable == MsoTriState.msoTrue)
                    targetTextRange = shape.Table.Cell(row, col).Shape.TextFrame.TextRange;
                else if (shape.HasTextFrame == MsoTriState.msoTrue)
                    targetTextRange = shape.TextFrame.TextRange;
                else
                    return;
            }
            catch
            {
                return;
            }

            string lastValue = GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "LASTVALUE");
            int paragraphIndex;
            // A value of -1 tells ResolveRunRange not to weigh paragraph position when several
            // matches exist.
            if (!int.TryParse(GetIndexedTagValue(tags, runPrefix.ToUpperInvariant() + "PARAGRAPHINDEX"), out paragraphIndex)) paragraphIndex = -1;

            // A null result keeps the stored start and length unchanged.
            var resolved = ResolveRunRange(targetTextRange, start, length, lastValue, paragraphIndex);
            if (resolved != null)
            {
                start = resolved.Item1;
                length = resolved.Item2;
            }

            dynamic runRange;
            try
            {
                runRange = targetTextRange.Characters(start, length);
            }
            catch
            {
                return;
            }

            int origColor = 0;
            int origUnderline = 0;
            int origHighlight;
            int.TryParse(GetIndexedTagValue(tags, cachePrefix.ToUpperInvariant() + "ORIGCOLOR"), out origColor);
            int.TryParse(GetIndexedTagValue(tags, cachePrefix.ToUpperInvariant() + "ORIGUNDERLINE"), out origUnderline);
            // A value of -1 marks that no highlight colour was cached, so the existing highlight
            // is left as it is.
            if (!int.TryParse(GetIndexedTagValue(tags, cachePrefix.ToUpperInvariant() + "ORIGHIGHLIGHT"), out origHighlight)) origHighlight = -1;

            try
            {
                if (origHighlight >= 0) runRange.Font.Highlight.RGB = origHighlight;
            }
            catch { }

            MsoTriState underline = (MsoTriState)origUnderline;
            // Only true and false are reapplied, and any other stored state falls back to no
            // underline.
            if (underline != MsoTriState.msoTrue && underline != MsoTriState.msoFalse) underline = MsoTriState.msoFalse;
            try { runRange.Font.Underline = underline; } catch { }

            try { runRange.Font.Color.RGB = origColor; } catch { }

            // Each cache tag is deleted in its own try, so one failed deletion does not stop the
            // others.
            try { shape.Tags.Delete(cachePrefix + "OrigColor"); } catch { }
            try { shape.Tags.Delete(cachePrefix + "OrigUnderline"); } catch { }
            try { shape.Tags.Delete(cachePrefix + "OrigHighlight"); } catch { }
            try { shape.Tags.Delete(cachePrefix + "Start"); } catch { }
            try { shape.Tags.Delete(cachePrefix + "Len"); } catch { }
        }

        /// <summary>
        /// Robustly resolves a run's (start, length) range. The stored Start in the run Tags
        /// can be stale if users edited around the link. We first validate the stored range
        /// against the stored LastValue; if verification fails, we re-locate the LastValue
        /// substring in the (cell-)paragraph text and pick the occurrence closest to the
        /// stored Start (among matches with consistent paragraph index, if available).
        /// Returns null if no reliable match can be found.
        /// </summary>
        private Tuple<int, int> ResolveRunRange(object targetTextRange, int start, int length, string lastValue, int storedParagraphIndex)
        {
            // An empty normalized LastValue leaves nothing to compare, so only the positivity of
            // the stored range is checked.
            string expected = string.IsNullOrEmpty(lastValue) ? "" : CellTextNormalizer.Normalize(lastValue);
            if (string.IsNullOrEmpty(expected))
            {
                // Nothing to verify against - trust the stored range if it is valid.
                if (start <= 0 || length <= 0) return null;
                return Tuple.Create(start, length);
            }

            // Fast path: stored range already contains the expected text.
            if (start > 0 && length > 0)
            {
                try
                {
                    // The text at the stored range is compared in normalized form, so an unchanged
                    // link returns at once without scanning the whole text.
                    string current = (string)((dynamic)((dynamic)targetTextRange).Characters(start, length)).Text ?? "";
                    if (CellTextNormalizer.IsEqualNormalized(current, expected))
                        return Tuple.Create(start, length);
                }
                catch { }
            }

            // Slow path: re-locate LastValue inside the target text range.
            string fullText;
            try
            {
                fullText = (string)((dynamic)targetTextRange).Text ?? "";
            }
            catch
            {
                return null;
            }

            // Every occurrence is collected as a 1-based start, to match the Characters indexing
            // used elsewhere.
            List<int> matches = new List<int>();
            int pos = 0;
            while (pos < fullText.Length)
            {
                int found = fullText.IndexOf(expected, pos, StringComparison.Ordinal);
                if (found < 0) break;
                matches.Add(found + 1); // 1-based
                // Advancing past the whole match means overlapping occurrences are not counted;
                // searching "aa" in "aaa" yields only position 1.
                pos = found + Math.Max(1, expected.Length);
            }

            if (matches.Count == 0) return null;
            // A single occurrence is accepted regardless of how far it lies from the stored start.
            if (matches.Count == 1) return Tuple.Create(matches[0], expected.Length);

            // Example: matches at 3 and 40, stored start 10, stored paragraph 1, and a break at
            // position 20. Match 3 scores 7 + 1,000,000 because it has zero breaks before it,
            // while match 40 scores 30, so 40 wins.
            int target = Math.Max(1, start);
            int best = matches[0];
            long bestScore = long.MaxValue;
            foreach (int m in matches)
            {
                long dist = Math.Abs((long)m - target);
                if (storedParagraphIndex >= 0)
                {
                    int paraIdx = CountParagraphBreaksBefore(fullText, m);
                    if (paraIdx != storedParagraphIndex) dist += 1000000; // penalize mismatched paragraphs
                }
                // A strict comparison means that on a tie the earlier match is kept.
                if (dist < bestScore)
                {
                    bestScore = dist;
                    best = m;
                }
            }
            return Tuple.Create(best, expected.Length);
        }

        private static int CountParagraphBreaksBefore(string fullText, int oneBasedPos)
        {
            int count = 0;
            // Only characters before the 1-based position are scanned, with the limit clamped to
            // the text length and a null text counted as empty.
            int limit = Math.Min(fullText == null ? 0 : fullText.Length, oneBasedPos - 1);
            for (int i = 0; i < limit; i++)
            {
                // Both carriage return and vertical tab characters are counted as breaks.
                if (fullText[i] == '\r' || fullText[i] == '\v') count++;
            }
            return count;
        }
    }
}
