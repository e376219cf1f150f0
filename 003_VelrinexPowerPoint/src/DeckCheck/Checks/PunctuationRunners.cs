/*
 * Five punctuation checks scan shape text and report each departure from the configured style as a
 * text-range result. BulletPunctuationConsistencyRunner takes no parameters: it groups a shape's
 * list paragraphs by indent level and flags the minority ending. The other four read style
 * parameters, pick the regex that describes the wrong form and report every match. Their offsets
 * are indices into TextFrame.PlainText, while the bullet check builds its offsets from paragraph
 * lengths. Each runner yields lazily and checks cancellation once per slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class BulletPunctuationConsistencyRunner : CheckRunnerBase
    {
        public override string RuleId => "punctuation.bullet_punctuation_consistency";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;

                    // Bullet punctuation must match among the bullets AT THE SAME INDENT LEVEL — a list's
                    // nested sub-bullets end differently from its top-level bullets, which is fine. Keep a
                    // (start, length, style, indentLevel) tuple per eligible paragraph (aligning prose and
                    // list paragraphs) and only compare within an indent level.
                    var eligible = new List<(int Start, int Len, string Style, int IndentLevel)>();

                    int offset = 0;
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        var paraText = para.Text ?? "";
                        // Trailing CR/LF is stripped for the ending test and the highlight length,
                        // but the offset still advances by the raw length.
                        var trimmedText = paraText.TrimEnd('\r', '\n');
                        int paraLen = paraText.Length;
                        int visibleLen = trimmedText.Length;
                        bool isList = para.Bullet != null && para.Bullet.Kind != BulletKind.None;
                        // Indented paragraphs count even without a bullet, so a nested line of
                        // prose is compared with list items at its level.
                        bool isNested = para.IndentLevel > 0;
                        if ((isList || isNested) && !string.IsNullOrWhiteSpace(trimmedText))
                        {
                            char last = trimmedText[trimmedText.Length - 1];
                            string style;
                            // Every eligible paragraph gets one of three styles. "none" covers
                            // endings such as ":" or a letter, so unpunctuated bullets can form
                            // the majority.
                            if (last == '.' || last == '!' || last == '?') style = "terminator";
                            else if (last == ';' || last == ',') style = "continuer";
                            else style = "none";
                            eligible.Add((offset, visibleLen, style, para.IndentLevel));
                        }
                        // No separator is added here, unlike the footnote runners; the offset
                        // advances by the paragraph's full text length only.
                        offset += paraLen;
                    }

                    // Fewer than two eligible paragraphs cannot disagree.
                    if (eligible.Count < 2) continue;

                    // Compare only paragraphs at the same indent level, flag the minority style within each level.
                    foreach (var levelGroup in eligible.GroupBy(b => b.IndentLevel))
                    {
                        var group = levelGroup.ToList();
                        if (group.Count < 2) continue;
                        // OrderByDescending is stable, so on a tie the style seen first within the
                        // level wins. Bullets "a.", "b" give majority "terminator" and flag "b",
                        // and "x.", "y.", "z" flag only "z".
                        var majority = group.GroupBy(b => b.Style)
                                            .OrderByDescending(g => g.Count())
                                            .First().Key;
                        if (group.All(b => b.Style == majority)) continue;

                        // Each minority paragraph gets its own result highlighting its visible
                        // text.
                        foreach (var bullet in group)
                        {
                            if (bullet.Style == majority) continue;
                            yield return CreateTextResult(slide, shape, bullet.Start, bullet.Len,
                                $"Bullet punctuation inconsistent in '{shape.Name}' (this one is '{bullet.Style}', others are '{majority}').",
                                "Match the terminal punctuation used by the rest of the list.");
                        }
                    }
                }
            }
        }
    }

    public sealed class PunctuationSpacingConsistencyRunner : CheckRunnerBase
    {
        public override string RuleId => "punctuation.spacing_consistency";

        // Matches slash between word chars with NO surrounding spaces -> wrong when style is "spaces".
        private static readonly Regex SlashNoSpace = new Regex(@"(?<![\d/])[A-Za-z]{2,}/[A-Za-z]{2,}(?![\d/])", RegexOptions.Compiled);
        // Matches slash WITH spaces -> wrong when style is "no spaces".
        private static readonly Regex SlashSpaced = new Regex(@"(?<![\d/])[A-Za-z]{2,} / [A-Za-z]{2,}(?![\d/])", RegexOptions.Compiled);
        /// <summary>
        /// The dash patterns look for an en or em dash between runs of two or more ASCII letters.
        /// The spaced form allows any whitespace run on each side, whereas the spaced slash form
        /// needs exactly one space each side.
        /// </summary>
        private static readonly Regex DashNoSpace = new Regex(@"[A-Za-z]{2,}[–—][A-Za-z]{2,}", RegexOptions.Compiled);
        private static readonly Regex DashSpaced = new Regex(@"[A-Za-z]{2,}\s+[–—]\s+[A-Za-z]{2,}", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            var slashStyle = config.GetParamString(RuleId, "slash", "spaces");
            var dashStyle = config.GetParamString(RuleId, "dash", "spaces");
            // Any value other than "spaces" is treated as "no spaces" and selects the pattern for
            // the spaced form.
            var slashBad = slashStyle == "spaces" ? SlashNoSpace : SlashSpaced;
            var dashBad = dashStyle == "spaces" ? DashNoSpace : DashSpaced;

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    var text = shape.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;

                    // Both slash patterns need two or more ASCII letters on each side and reject
                    // an adjacent digit or slash. So "and/or" is found, while "1/2" and "km/h" are
                    // not.
                    foreach (Match m in slashBad.Matches(text))
                    {
                        yield return CreateTextResult(slide, shape, m.Index, m.Length,
                            $"Slash spacing in '{shape.Name}' doesn't match '{(slashStyle == "spaces" ? "spaces" : "no spaces")}' style.",
                            slashStyle == "spaces" ? "Insert a space before and after the slash." : "Remove the spaces around the slash.");
                    }
                    // A shape's slash results are all yielded before its dash results.
                    foreach (Match m in dashBad.Matches(text))
                    {
                        yield return CreateTextResult(slide, shape, m.Index, m.Length,
                            $"Dash spacing in '{shape.Name}' doesn't match '{(dashStyle == "spaces" ? "spaces" : "no spaces")}' style.",
                            dashStyle == "spaces" ? "Insert a space before and after the dash." : "Remove the spaces around the dash.");
                    }
                }
            }
        }
    }

    public sealed class SentenceSpacingRunner : CheckRunnerBase
    {
        public override string RuleId => "punctuation.sentence_spacing";

        /// <summary>
        /// With the default one_space style, two or more spaces after ".", "!" or "?" are flagged.
        /// "Done.  Next" yields the span ".  N", 4 characters long.
        /// </summary>
        private static readonly Regex DoubleAfterPeriod = new Regex(@"[.!?]  +\S", RegexOptions.Compiled);
        /// <summary>
        /// This pattern matches exactly one space, so text already using two spaces is not
        /// reported. A line break after the punctuation matches neither pattern.
        /// </summary>
        private static readonly Regex SingleAfterPeriod = new Regex(@"[.!?] (?! )\S", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            var style = config.GetParamString(RuleId, "style", "one_space");
            // Any value other than "one_space" selects the single-space pattern, meaning two
            // spaces are expected.
            var re = style == "one_space" ? DoubleAfterPeriod : SingleAfterPeriod;

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    var text = shape.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in re.Matches(text))
                    {
                        yield return CreateTextResult(slide, shape, m.Index, m.Length,
                            $"Sentence spacing in '{shape.Name}' doesn't match '{style}' style.",
                            style == "one_space" ? "Collapse to a single space between sentences." : "Use two spaces between sentences.");
                    }
                }
            }
        }
    }

    public sealed class ColonSpacingRunner : CheckRunnerBase
    {
        public override string RuleId => "punctuation.colon_spacing";

        /// <summary>
        /// "Note:  see" yields ":  s"; as in SentenceSpacingRunner, the span runs from the colon
        /// through the first following character.
        /// </summary>
        private static readonly Regex DoubleAfterColon = new Regex(@":  +\S", RegexOptions.Compiled);
        private static readonly Regex SingleAfterColon = new Regex(@": (?! )\S", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            var style = config.GetParamString(RuleId, "style", "one_space");
            // Any value other than "one_space" expects two spaces after colons. Times like "10:30"
            // have no space and match neither pattern.
            var re = style == "one_space" ? DoubleAfterColon : SingleAfterColon;

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    var text = shape.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in re.Matches(text))
                    {
                        yield return CreateTextResult(slide, shape, m.Index, m.Length,
                            $"Colon spacing in '{shape.Name}' doesn't match '{style}' style.",
                            style == "one_space" ? "Use one space after colons." : "Use two spaces after colons.");
                    }
                }
            }
        }
    }

    public sealed class UnitsAbbreviationRunner : CheckRunnerBase
    {
        public override string RuleId => "punctuation.units_abbreviation";

        // Matches "N <unit>" where N is digits (maybe with , or . separators) and unit is any variant.
        private static readonly Regex NumUnit = new Regex(
            @"(?<n>\d+(?:[.,]\d+)?)(?<sp> ?)(?<u>mm|mn|million|m|bn|billion|bil|b)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // Each configured spelling is compared as given against the lower-cased matched unit.
            var m = config.GetParamString(RuleId, "millions", "mm");
            var b = config.GetParamString(RuleId, "billions", "bn");
            var spacing = config.GetParamString(RuleId, "spacing", "none");
            // "space" means exactly one space between number and unit, and any other value means
            // none. The pattern allows at most one space, so "5  mm" is never matched.
            var expectedSp = spacing == "space" ? " " : "";

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    var text = shape.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;

                    // Longer units precede their prefixes in the alternation, and the unit must
                    // end at a word boundary. So "5 months" is not matched, while "5m", "2.5 bn"
                    // and "10 million" are.
                    foreach (Match match in NumUnit.Matches(text))
                    {
                        var unit = match.Groups["u"].Value.ToLowerInvariant();
                        var space = match.Groups["sp"].Value;
                        // Each alternative in the pattern falls into exactly one of these two
                        // families.
                        bool isM = unit == "mm" || unit == "mn" || unit == "m" || unit == "million";
                        bool isB = unit == "bn" || unit == "bil" || unit == "b" || unit == "billion";
                        string expectedUnit = isM ? m : isB ? b : null;
                        if (expectedUnit == null) continue;

                        // Spelling and spacing must both match. With the defaults "mm", "bn" and
                        // "none", "5 bn" fails on spacing and is reported as '5 bn' → '5bn', while
                        // "$3m" fails on spelling and becomes '3m' → '3mm'.
                        bool unitOk = unit == expectedUnit;
                        bool spaceOk = space == expectedSp;
                        if (unitOk && spaceOk) continue;

                        yield return CreateTextResult(slide, shape, match.Index, match.Length,
                            $"'{match.Value}' in '{shape.Name}' → '{match.Groups["n"].Value}{expectedSp}{expectedUnit}'.",
                            $"Use '{m}' / '{b}' with {(spacing == "space" ? "a" : "no")} space.");
                    }
                }
            }
        }
    }
}
