/*
 * Flags footnote paragraphs whose leading number marker does not use the configured style, one of
 * "paren_both", "paren_right", "period" or "bare". Run walks every shape and keeps only those that
 * look like footnotes. For each remaining paragraph it either reads a PowerPoint numbered bullet's
 * style through MapNumberStyle or detects a typed marker with the four regexes. Offsets and
 * 1-based paragraph indexes are kept per shape so each result points at the marker text.
 * FootnotePunctuationRunner reuses IsHeaderFooterOrPageNumber, and ToPpNumberedBulletStyle
 * reverses MapNumberStyle's integer path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class FootnoteNumberStyleRunner : CheckRunnerBase
    {
        public override string RuleId => "content.footnote_number_style";

        /// <summary>
        /// One marker digit is an ASCII digit or a superscript digit character, so markers such as
        /// "¹" or "(²)" are recognised too.
        /// </summary>
        private const string D = @"(?:\d|[\u2070-\u2079\u00B2\u00B3\u00B9])";
        /// <summary>
        /// All four patterns anchor at the paragraph start after optional whitespace, and each
        /// needs a non-word character or the end right after the marker. So "1.5%" is not a period
        /// marker but is read as a bare "1", and "12abc" matches none.
        /// </summary>
        private static readonly Regex ParenBoth = new Regex(@"^\s*\(((?:" + D + @")+)\)(?=\W|$)", RegexOptions.Compiled);
        private static readonly Regex ParenRight = new Regex(@"^\s*((?:" + D + @")+)\)(?=\W|$)", RegexOptions.Compiled);
        private static readonly Regex Period = new Regex(@"^\s*((?:" + D + @")+)\.(?=\W|$)", RegexOptions.Compiled);
        /// <summary>
        /// Bare also matches the digits of "1)" or "1." because ")" and "." are non-word
        /// characters, so it must be tried last.
        /// </summary>
        private static readonly Regex Bare = new Regex(@"^\s*((?:" + D + @")+)(?=\W|$)", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // An unrecognised value is shown unchanged by StyleLiteral, and every detected or
            // mapped marker then mismatches it and is reported.
            var style = config.GetParamString(RuleId, "style", "paren_both");

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null || IsHeaderFooterOrPageNumber(shape)) continue;
                    // This is the first half of the footnote heuristic: the shape's top edge must
                    // lie below 65% of the slide height. On a 540 pt tall slide, any shape whose
                    // top is at 351 pt or higher up is skipped.
                    if (shape.TopPt <= snapshot.SlideHeightPt * 0.65f) continue;

                    // Heuristic: footnotes are short text at the bottom of the slide with small fonts.
                    var hasShortFont = shape.TextFrame.Paragraphs.SelectMany(p => p.Runs).Any(r => r.SizePt > 0 && r.SizePt < 10f);
                    // A single run under 10 pt qualifies the whole shape, and runs sized 0 or less
                    // never count.
                    if (!hasShortFont) continue;

                    // offset is the current paragraph's start in the shape's text, assuming one
                    // separator character between paragraphs.
                    int offset = 0;
                    int paraIdx = 0;
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        // This 1-based index is stored on each result so the text range names the
                        // paragraph as well as the offset.
                        int pIdx = ++paraIdx;
                        int paraLen = para.Text?.Length ?? 0;

                        // PowerPoint-native numbered list: ignore bullet.Start / character, just use number style.
                        if (para.Bullet != null && para.Bullet.Kind == BulletKind.Numbered)
                        {
                            // A style MapNumberStyle cannot map comes back as null and is never
                            // reported, and neither is one equal to the configured style.
                            var mapped = MapNumberStyle(para.Bullet.NumberStyle);
                            if (mapped != null && mapped != style)
                            {
                                // The highlight runs up to the first space, or else up to 10
                                // characters, and is at least 1 long. "Source: survey" gives 7,
                                // "Sources" with no space gives 7, and empty text gives 1.
                                int spaceIdx = string.IsNullOrEmpty(para.Text) ? 0 : para.Text.IndexOf(' ');
                                int matchLen = spaceIdx > 0
                                    ? spaceIdx
                                    : Math.Max(1, Math.Min(paraLen, 10));
                                var r = CreateTextResult(slide, shape, offset, matchLen,
                                    $"Footnote list format '{StyleLiteral(mapped)}' in '{shape.Name}' doesn't match '{StyleLiteral(style)}'.",
                                    $"Reformat the numbered list to {StyleLiteral(style)} style.");
                                r.TextRange.ParagraphIndex = pIdx;
                                yield return r;
                            }
                        }
                        else if (!string.IsNullOrEmpty(para.Text))
                        {
                            // Paragraphs with a numbered bullet never reach this branch, so typed
                            // markers are checked only in other paragraphs.
                            string detected = null;
                            int matchLen = 0;

                            // All four patterns run but the first success in this order wins: "(1)
                            // x" is paren_both, "1) x" is paren_right, "1. x" is period and "1 x"
                            // is bare. The match length includes any leading whitespace.
                            var m1 = ParenBoth.Match(para.Text);
                            var m2 = ParenRight.Match(para.Text);
                            var m3 = Period.Match(para.Text);
                            var m4 = Bare.Match(para.Text);

                            if (m1.Success) { detected = "paren_both"; matchLen = m1.Length; }
                            else if (m2.Success) { detected = "paren_right"; matchLen = m2.Length; }
                            else if (m3.Success) { detected = "period"; matchLen = m3.Length; }
                            else if (m4.Success) { detected = "bare"; matchLen = m4.Length; }

                            if (detected != null && detected != style)
                            {
                                var r = CreateTextResult(slide, shape, offset, matchLen,
                                    $"Footnote marker '{para.Text.Substring(0, matchLen).Trim()}' in '{shape.Name}' doesn't match '{StyleLiteral(style)}'.",
                                    $"Reformat to {StyleLiteral(style)} style.");
                                r.TextRange.ParagraphIndex = pIdx;
                                yield return r;
                            }
                        }

                        // The +1 steps over the separator between paragraphs and applies to empty
                        // paragraphs too.
                        offset += paraLen + 1;
                    }
                }
            }
        }

        /// <summary>Prettify an internal style code into the literal a user sees.</summary>
        private static string StyleLiteral(string code)
        {
            // An unknown code is shown as it is, so a misspelled configured style appears verbatim
            // in messages.
            switch (code)
            {
                case "bare":         return "#";
                case "paren_right":  return "#)";
                case "paren_both":   return "(#)";
                case "period":       return "#.";
                default:             return code;
            }
        }

        /// <summary>
        /// Maps a PowerPoint numbered-bullet style token (either its name or its integer constant)
        /// to one of the four footnote style codes we emit. Returns null if unrecognised.
        /// </summary>
        public static string MapNumberStyle(string ppNumberStyle)
        {
            // Null or empty input yields null, which Run treats as nothing to report.
            if (string.IsNullOrEmpty(ppNumberStyle)) return null;

            // Integer path (PowerPoint's real API shape)
            if (int.TryParse(ppNumberStyle, out var n))
            {
                // Numbers other than these four fall through to the name path, where a purely
                // numeric string matches no name and yields null.
                switch (n)
                {
                    case 3:  return "paren_right";
                    case 4:  return "period";
                    case 12: return "paren_both";
                    case 13: return "bare";
                }
            }

            // Name path.
            var u = ppNumberStyle.ToLowerInvariant();
            // These are substring tests on the lower-cased name, and the first hit wins.
            if (u.Contains("parenboth"))  return "paren_both";
            if (u.Contains("parenr"))      return "paren_right";  // covers "parenright" spelling
            if (u.Contains("period"))      return "period";
            if (u.Contains("plain"))       return "bare";
            return null;
        }

        public static bool IsHeaderFooterOrPageNumber(ShapeSnapshot shape)
        {
            // Placeholders match by type and any shape by a case-insensitive name prefix. A
            // renamed placeholder is still caught by its type, and a plain text box named like a
            // footer is caught by its name.
            if (shape is null) return false;
            if (shape.IsPlaceholder)
            {
                switch (shape.PlaceholderType)
                {
                    // Placeholders of these four type values are excluded outright.
                    case 10: case 11: case 12: case 16: return true;
                }
            }
            var name = shape.Name ?? string.Empty;
            if (name.StartsWith("Slide Number", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Footer Placeholder", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Header Placeholder", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Date Placeholder", System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Maps our four footnote style codes onto PowerPoint's numbered-bullet style constant.
        /// </summary>
        public static int ToPpNumberedBulletStyle(string style)
        {
            switch (style)
            {
                case "paren_right": return 3;
                case "period":      return 4;
                case "paren_both":  return 12;
                case "bare":        return 13;
                // Unknown styles map to 12, the same constant as "paren_both", which is also Run's
                // default style.
                default:            return 12;
            }
        }
    }
}
