/*
 * Rewrites linked text inside a PowerPoint text range and checks which link tags a shape carries.
 * ReplaceLinkedRange first trusts a stored 1-based start and length if that slice still equals the
 * normalized last value. Otherwise it searches the shape's full text for every occurrence of that
 * value and picks one by distance to the stored start and, when several are close, by paragraph
 * index. It returns the new start and length for the caller to keep. HighlightTextLinks walks
 * numbered tag prefixes and then writes a saved-flag tag; a later call whose tags already hold
 * that flag returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;
using Velrinex.Core.Utilities;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {
        private (int start, int length) ReplaceLinkedRange(
            dynamic targetTextRangeObj, int start, int length, string lastValue,
            string newValue, int storedParagraphIndex)
        {
            dynamic tr = targetTextRangeObj;
            // Only the normalized new value is written, so the returned length counts normalized
            // characters, not raw ones.
            string lastNorm = CellTextNormalizer.Normalize(lastValue);
            string newNorm = CellTextNormalizer.Normalize(newValue);

            // ---- Fast path: stored range still matches the link's last value.
            if (start > 0 && length > 0 && !string.IsNullOrEmpty(lastNorm))
            {
                try
                {
                    // A null Text reads as empty. Any COM failure here falls through to the anchor
                    // search instead of aborting.
                    string currentSlice = (string)tr.Characters(start, length).Text ?? "";
                    if (CellTextNormalizer.IsEqualNormalized(currentSlice, lastNorm))
                    {
                        tr.Characters(start, length).Text = newNorm;
                        // Example: stored (12, 5) holding "1,234", replaced by "987", returns (12,
                        // 3).
                        return (start, newNorm.Length);
                    }
                }
                catch { /* fall through to anchor search */ }
            }

            // ---- Anchor search. Re-locate the old value somewhere in the shape.
            string fullText;
            try { fullText = (string)tr.Text ?? ""; } catch { fullText = ""; }

            // An empty last value gives nothing to search for, so only the stored offset can be
            // used.
            if (string.IsNullOrEmpty(lastNorm))
            {
                // Nothing to anchor to — only usable if the stored offset/length are still valid.
                if (start > 0 && length > 0)
                {
                    try
                    {
                        tr.Characters(start, length).Text = newNorm;
                        return (start, newNorm.Length);
                    }
                    catch (Exception ex)
                    {
                        throw new LinkDriftException("",
                            $"Cannot locate previously linked text (no anchor stored). Re-export the link to re-anchor. ({ex.Message})");
                    }
                }
                throw new LinkDriftException("",
                    "Cannot locate previously linked text (no offset and no anchor stored).");
            }

            var candidates = new List<int>();
            {
                int scanFrom = 0;
                while (scanFrom < fullText.Length)
                {
                    // Ordinal match on the normalized text; the 0-based hit becomes PowerPoint's
                    // 1-based position.
                    int hit = fullText.IndexOf(lastNorm, scanFrom, StringComparison.Ordinal);
                    if (hit < 0) break;
                    candidates.Add(hit + 1); // 1-based PowerPoint position
                    // Skipping past the whole match means overlapping occurrences are not counted.
                    // Example: "ab ab" with "ab" gives candidates 1 and 4.
                    scanFrom = hit + Math.Max(1, lastNorm.Length);
                }
            }

            if (candidates.Count == 0)
            {
                throw new LinkDriftException(lastNorm,
                    $"Stored link value '{TrimForMessage(lastNorm)}' is no longer in the shape — was it manually edited or deleted?");
            }

            int chosenStart;
            if (candidates.Count == 1)
            {
                chosenStart = candidates[0];
            }
            else
            {
                // Ambiguous: disambiguate by closest offset, then by paragraph index.
                int wantStart = Math.Max(1, start);
                int bestIdx = 0;
                int bestDist = int.MaxValue;
                int tiedCount = 0;
                for (int i = 0; i < candidates.Count; i++)
                {
                    // The strict less-than keeps the earliest candidate on equal distance. Every
                    // candidate within 5 characters counts toward tiedCount. Example: wantStart 10
                    // and candidates 8, 14, 40 give distances 2, 4, 30, so best is 8 and tiedCount
                    // is 2.
                    int d = Math.Abs(candidates[i] - wantStart);
                    if (d < bestDist) { bestDist = d; bestIdx = i; }
                    if (d <= 5) tiedCount++;
                }

                // Paragraph matching runs only when more than one candidate is near and a
                // paragraph index was stored; otherwise the closest candidate wins.
                if (tiedCount > 1 && storedParagraphIndex >= 0)
                {
                    // Try paragraph disambiguation
                    int matchBP = -1;
                    int bestBP = bestIdx;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        // The first candidate in text order whose count matches wins, even if it
                        // is farther from wantStart than others.
                        int cPara = CountParagraphBreaks(fullText, candidates[i] - 1);
                        if (cPara == storedParagraphIndex)
                        {
                            bestBP = i; matchBP = i;
                            break;
                        }
                    }
                    // With several near candidates and no paragraph match, nothing is written; the
                    // exception carries every candidate position.
                    if (matchBP < 0 && tiedCount > 1)
                    {
                        throw new AmbiguousLinkException(lastNorm, candidates,
                            $"Stored link value '{TrimForMessage(lastNorm)}' appears " +
                            $"{candidates.Count} times in the shape — cannot determine which to refresh. " +
                            "Re-export the link.");
                    }
                    chosenStart = candidates[bestBP];
                }
                else
                {
                    chosenStart = candidates[bestIdx];
                }
            }

            try
            {
                // The replaced span is the anchor's length, not the stored length, so drifted
                // offsets from earlier edits don't matter.
                tr.Characters(chosenStart, lastNorm.Length).Text = newNorm;
                return (chosenStart, newNorm.Length);
            }
            catch (Exception ex)
            {
                throw new LinkDriftException(lastNorm,
                    $"Could not write replacement text: {ex.Message}");
            }
        }

        /// <summary>
        /// Detects text links either by a positive count tag or by any FT_TextLink_*_LinkId key,
        /// matched case-insensitively, so shapes lacking the count tag are still recognized.
        /// </summary>
        private static bool HasTextLinkTags(Dictionary<string, string> tags)
        {
            if (tags == null) return false;
            if (tags.TryGetValue("FT_TextLinkCount", out string v) && int.TryParse(v, out int c) && c > 0)
                return true;
            foreach (var k in tags.Keys)
                if (k.StartsWith("FT_TextLink_", StringComparison.OrdinalIgnoreCase) &&
                    k.EndsWith("_LinkId", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static bool HasPageRefTags(Dictionary<string, string> tags)
        {
            if (tags == null) return false;
            // Page references are detected only through a positive count tag; a missing or
            // unparsable count returns false.
            return tags.TryGetValue("FT_PageRefCount", out string v) &&
                   int.TryParse(v, out int c) && c > 0;
        }

        private void HighlightTextLinks(Shape shape, Dictionary<string, string> tags)
        {
            if (tags.ContainsKey("FT_HL_Text_Saved")) return;
            int linkCount = 0;
            // A missing or unparsable count leaves zero, so that kind is skipped.
            if (tags.ContainsKey("FT_TextLinkCount")) int.TryParse(tags["FT_TextLinkCount"], out linkCount);
            int refCount = 0;
            if (tags.ContainsKey("FT_PageRefCount")) int.TryParse(tags["FT_PageRefCount"], out refCount);

            for (int k = 0; k < linkCount; k++)
            {
                string pre = $"FT_TextLink_{k}_";
                // Text links and page references get different colour values and separate
                // saved-state prefixes per index.
                ApplyHighlightToRun(shape, tags, pre, 0x00FFFF, $"FT_HL_TL_{k}_");
            }
            for (int k = 0; k < refCount; k++)
            {
                string pre = $"FT_PageRef_{k}_";
                ApplyHighlightToRun(shape, tags, pre, 0xC0FFC0, $"FT_HL_PR_{k}_");
            }
            // A failure to write the flag is ignored, so highlighting may run again on the next
            // call.
            try { shape.Tags.Add("FT_HL_Text_Saved", "1"); } catch { }
        }
    }
}
