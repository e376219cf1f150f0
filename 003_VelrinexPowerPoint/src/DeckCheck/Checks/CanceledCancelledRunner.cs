/*
 * Style and template checks for a slide deck, each a sealed CheckRunnerBase subclass exposing a
 * RuleId and a lazy Run iterator over a DeckSnapshot. Most runners walk every slide and each shape
 * from AllShapes, skip shapes that IsIgnored flags or whose plain text is null or empty, and yield
 * one CreateTextResult per regex match, carrying the match offset and length. A few report once
 * per shape, per slide or per deck through CreateResult instead. Some runners read a string or int
 * parameter from DeckCheckConfig keyed by their RuleId. Because Run is an iterator, nothing
 * executes until the results are enumerated, and the cancellation token is checked once per slide
 * during that enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class CanceledCancelledRunner : CheckRunnerBase
    {
        /// <summary>
        /// This id is both the rule's identity and the key passed to config.GetParamString for its
        /// parameters.
        /// </summary>
        public override string RuleId { get { return "punctuation.canceled_cancelled"; } }

        /// <summary>
        /// Both patterns match whole words only, ignoring case, so "precanceled" or "cancellation"
        /// never match while "Canceled" does.
        /// </summary>
        private static readonly Regex SingleL = new Regex(@"\bcanceled\b|\bcanceling\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex DoubleL = new Regex(@"\bcancelled\b|\bcancelling\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            string style = config.GetParamString(RuleId, "style", "single_l");
            // The default "single_l" flags the double-l forms; any other value, including a
            // misspelled one, flags the single-l forms, and the message echoes the raw value.
            Regex bad = style == "single_l" ? DoubleL : SingleL;
            foreach (var slide in snapshot.Slides)
            {
                // Cancellation is checked per slide, not per shape, so a slide that has started is
                // always scanned to its end.
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    // A shape without a text frame yields null here and is skipped together with
                    // empty text.
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // Each match gives its own result, so "cancelled ... cancelled" in one shape
                    // gives two results.
                    foreach (Match m in bad.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("'{0}' in '{1}' doesn't match '{2}' style.", m.Value, s.Name, style),
                            style == "single_l" ? "Use 'canceled' / 'canceling'." : "Use 'cancelled' / 'cancelling'.");
                    }
                }
            }
        }
    }

    public sealed class AdviserAdvisorRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.adviser_advisor"; } }

        private static readonly Regex Adviser = new Regex(@"\badviser\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Advisor = new Regex(@"\badvisor\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            string style = config.GetParamString(RuleId, "style", "advisor");
            // The default "advisor" flags "adviser"; any other value flags "advisor", and the fix
            // text echoes the value verbatim, so style "x" would flag "advisor" and suggest "Use
            // 'x'".
            Regex bad = style == "advisor" ? Adviser : Advisor;
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in bad.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("'{0}' in '{1}' — prefer '{2}'.", m.Value, s.Name, style),
                            "Use '" + style + "'.");
                    }
                }
            }
        }
    }

    public sealed class MyriadOfRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.myriad_of"; } }

        /// <summary>
        /// The article is required and part of the span, and \s+ lets any whitespace run sit
        /// between words, so "the  myriad of" at index 4 is reported with length 14.
        /// </summary>
        private static readonly Regex MyriadOf = new Regex(@"\b(?:a|the)\s+myriad\s+of\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // Only the fixed phrase is matched; a bare "myriad" is never reported.
                    foreach (Match m in MyriadOf.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("'{0}' in '{1}' — prefer 'myriad'.", m.Value, s.Name), "Replace with 'myriad'.");
                    }
                }
            }
        }
    }

    public sealed class AsPerRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.as_per"; } }

        /// <summary>
        /// The pattern holds one literal space, so "as  per" or "as" and "per" split by a line
        /// break is not matched, unlike the \s+ used for "myriad of".
        /// </summary>
        private static readonly Regex AsPer = new Regex(@"\bas per\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in AsPer.Matches(text))
                    {
                        // The message always prints the lowercase phrase, even when the text has
                        // "As per".
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("'as per' in '{0}' — prefer 'per'.", s.Name), "Drop 'as'.");
                    }
                }
            }
        }
    }

    public sealed class QuotesStyleRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.quotes_style"; } }

        /// <summary>
        /// Straight double and single quotes; no case option is needed for punctuation.
        /// </summary>
        private static readonly Regex StraightQuote = new Regex(@"[""']", RegexOptions.Compiled);
        /// <summary>
        /// The four typographic quote marks, opening and closing, double and single.
        /// </summary>
        private static readonly Regex CurvedQuote = new Regex(@"[“”‘’]", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            string style = config.GetParamString(RuleId, "style", "curved");
            // The default "curved" flags straight quotes; any other value flags curly ones, and
            // the apostrophe skip below then never applies because it tests only the straight "'".
            Regex bad = style == "curved" ? StraightQuote : CurvedQuote;
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in bad.Matches(text))
                    {
                        // Single apostrophes inside contractions like "don't" are intentional;
                        // skip when the straight quote is sandwiched between letters.
                        if (m.Value == "'" && m.Index > 0 && m.Index < text.Length - 1
                            && char.IsLetter(text[m.Index - 1]) && char.IsLetter(text[m.Index + 1])) continue;
                        // With text "it's 'x'", the apostrophe at index 2 sits between t and s and
                        // is skipped, the quote at 5 follows a space and is flagged, and the one
                        // at 7 is the last character so it is flagged too.
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("Quote '{0}' in '{1}' doesn't match '{2}' style.", m.Value, s.Name, style),
                            style == "curved" ? "Replace with curly quotes." : "Replace with straight quotes.");
                    }
                }
            }
        }
    }

    public sealed class UnnecessaryAbbreviationPeriodsRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.unnecessary_abbreviation_periods"; } }

        // All-caps abbreviations conventionally written without trailing periods.
        private static readonly Regex AbbrevPeriod = new Regex(@"\b[A-Z]{2,}\.(?=[^ \n\r]|\s+[a-z])", RegexOptions.Compiled);

        /// <summary>
        /// The pattern is case-sensitive: two or more consecutive capitals plus a period, followed
        /// either by a character that is not a space, line feed or carriage return, or by
        /// whitespace and a lowercase letter.
        /// </summary>
        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // "the USA. next" is flagged, while "the USA. Next" and "USA." at the very end
                    // of text are not, since the lookahead needs a following character; "U.S.A."
                    // never matches because no two capitals are adjacent; m.Value includes the
                    // period.
                    foreach (Match m in AbbrevPeriod.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("Unnecessary period after '{0}' in '{1}'.", m.Value, s.Name),
                            "Remove the trailing period.");
                    }
                }
            }
        }
    }

    public sealed class OpeningClosingRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.opening_closing"; } }

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // Only the net count per kind matters, so ")(" sums to zero and is not
                    // reported, and mixed nesting like "(]" is counted per kind independently.
                    int parens = 0, brackets = 0, braces = 0;
                    foreach (char ch in text)
                    {
                        switch (ch)
                        {
                            case '(': parens++; break;
                            case ')': parens--; break;
                            case '[': brackets++; break;
                            case ']': brackets--; break;
                            case '{': braces++; break;
                            case '}': braces--; break;
                        }
                    }
                    // At most one result per shape, with no offset, since the fault is not tied to
                    // one character.
                    if (parens != 0 || brackets != 0 || braces != 0)
                    {
                        // The custom format prints a sign for non-zero counts: "a (b (c" gives
                        // "parens +2", a lone "]" gives "brackets -1", and a balanced kind prints
                        // "0".
                        yield return CreateResult(slide, s,
                            "Unbalanced punctuation in '" + s.Name + "' " +
                            string.Format("(parens {0:+#;-#;0}, brackets {1:+#;-#;0}, braces {2:+#;-#;0}).", parens, brackets, braces),
                            "Close any open brackets / parens / braces.");
                    }
                }
            }
        }
    }

    public sealed class CommonlyConfusedWordsRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.commonly_confused_words"; } }

        // Curated short list of easy-to-confuse homophones / pairs that commonly trip up readers.
        private static readonly Regex Suspect = new Regex(@"\b(affect|effect|ensure|insure|assure|principal|principle|complement|compliment|accept|except|allusion|illusion|discrete|discreet|farther|further|fewer|less|loose|lose|stationary|stationery|council|counsel|capital|capitol|cite|site|sight|its|it's|whose|who's)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // The set is recreated per shape and compares case-insensitively, so "Its" and
                    // "its" in one shape give one result while another shape reports the word
                    // again; "its" and "it's" are different strings and are both reported.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The word list and its whole-word, case-insensitive matching come from
                    // Suspect; "it's" and "who's" match only with a straight apostrophe.
                    foreach (Match m in Suspect.Matches(text))
                    {
                        if (!seen.Add(m.Value)) continue;
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("Verify '{0}' in '{1}'.", m.Value, s.Name),
                            "Easy-to-confuse word — confirm it's the one you mean.");
                    }
                }
            }
        }
    }

    public sealed class EgVsIeRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.eg_vs_ie"; } }

        /// <summary>
        /// Matches "e.g." or "i.e." in any case; there is no trailing \b because each token ends in
        /// a period, and every occurrence is reported as a reminder regardless of context.
        /// </summary>
        private static readonly Regex EgOrIe = new Regex(@"\b(?:e\.g\.|i\.e\.)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in EgOrIe.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("Verify '{0}' is the right choice in '{1}'.", m.Value, s.Name),
                            "'e.g.' introduces examples; 'i.e.' restates or clarifies.");
                    }
                }
            }
        }
    }

    public sealed class InconsistentHyphenationRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.inconsistent_hyphenation"; } }

        /// <summary>
        /// \w+ takes letters, digits and underscores, and matching resumes after each match, so
        /// "state-of-the-art" yields the pairs "state of" and "the art" but not "of the".
        /// </summary>
        private static readonly Regex HyphWord = new Regex(@"\b(\w+)-(\w+)\b", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            // Pass 1: collect the space-separated form of every hyphenated compound in the deck.
            var hyphOccurrences = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This pass checks neither IsIgnored nor cancellation, so ignored shapes still add
            // their hyphenated forms to the set even though they are never flagged.
            foreach (var slide in snapshot.Slides)
            {
                foreach (var s in AllShapes(slide))
                {
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in HyphWord.Matches(text))
                    {
                        // Each pair is stored joined by one space, so only single-space
                        // occurrences are found in pass two.
                        hyphOccurrences.Add(m.Groups[1].Value + " " + m.Groups[2].Value);
                    }
                }
            }
            // With no hyphenated pairs there is nothing to compare, so the iterator ends before
            // building any regex.
            if (hyphOccurrences.Count == 0) yield break;

            // Pass 2: flag unhyphenated occurrences whose unhyphenated form exists in the hyphenated set.
            // (e.g. seen "well-known" and "well known" → flag the latter.)
            var variants = new List<Regex>();
            foreach (var comp in hyphOccurrences)
            {
                // The set is case-insensitive, so "Well-known" and "well-known" share one pattern;
                // Regex.Escape keeps the words literal, and the hyphenated text itself never
                // matches because a hyphen is not a space.
                variants.Add(new Regex(@"\b" + Regex.Escape(comp) + @"\b", RegexOptions.Compiled | RegexOptions.IgnoreCase));
            }

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // Each shape's text is scanned once per distinct pair, so work grows with
                    // pairs times shapes, and results within a shape come in set iteration order,
                    // not text order.
                    foreach (Regex re in variants)
                    {
                        foreach (Match m in re.Matches(text))
                        {
                            yield return CreateTextResult(slide, s, m.Index, m.Length,
                                string.Format("'{0}' in '{1}' appears hyphenated elsewhere in the deck.", m.Value, s.Name),
                                "Hyphenate or don't — consistently.");
                        }
                    }
                }
            }
        }
    }

    public sealed class CasualWritingRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.casual_writing"; } }

        private static readonly Regex Casual = new Regex(@"\b(don't|won't|can't|shouldn't|wouldn't|couldn't|isn't|aren't|doesn't|haven't|hasn't|gonna|wanna|gotta|kinda|sorta|yeah|ok|okay)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    // Whole-word, case-insensitive, so "OK" and "Okay" match; contractions match
                    // only with a straight apostrophe, so "don’t" with a curly one is not flagged.
                    foreach (Match m in Casual.Matches(text))
                    {
                        yield return CreateTextResult(slide, s, m.Index, m.Length,
                            string.Format("Casual word '{0}' in '{1}'.", m.Value, s.Name),
                            "Rewrite in formal tone (e.g. 'do not' instead of 'don't').");
                    }
                }
            }
        }
    }

    public sealed class EgIeTrailingCommaRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "punctuation.eg_ie_trailing_comma"; } }

        /// <summary>
        /// The after group is an optional comma followed by at least one whitespace character, so
        /// "e.g.x" and "e.g.," at the end of text never match, and the reported span includes the
        /// comma and the whitespace.
        /// </summary>
        private static readonly Regex EgIeRe = new Regex(@"\b(e\.g\.|i\.e\.)(?<after>,?\s+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            string rule = config.GetParamString(RuleId, "rule", "require");
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    string text = s.TextFrame?.PlainText;
                    if (string.IsNullOrEmpty(text)) continue;
                    foreach (Match m in EgIeRe.Matches(text))
                    {
                        bool hasComma = m.Groups["after"].Value.Contains(",");
                        // "require" (the default) flags a missing comma and "forbid" flags a
                        // present one; any other value flags nothing, though the text is still
                        // scanned.
                        if ((rule == "require" && !hasComma) || (rule == "forbid" && hasComma))
                        {
                            yield return CreateTextResult(slide, s, m.Index, m.Length,
                                string.Format("'e.g.' / 'i.e.' in '{0}' doesn't match '{1}' trailing-comma rule.", s.Name, rule),
                                rule == "require" ? "Add a comma after 'e.g.' / 'i.e.'" : "Remove the trailing comma.");
                        }
                    }
                }
            }
        }
    }

    public sealed class MinMaxFontSizeRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "template.min_max_font_size"; } }

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            // Both bounds are inclusive: with the defaults 8 and 54, runs of exactly 8pt or 54pt
            // pass.
            int minSize = config.GetParamInt(RuleId, "min", 8);
            int maxSize = config.GetParamInt(RuleId, "max", 54);
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var s in AllShapes(slide))
                {
                    if (IsIgnored(s)) continue;
                    // Shapes with no text frame or no paragraph list are skipped before any run is
                    // read.
                    if (s.TextFrame?.Paragraphs == null) continue;
                    // Starting minFound at float.MaxValue and maxFound at 0 lets the first sized
                    // run set both; runs with SizePt of zero or less are treated as unsized and
                    // ignored.
                    float minFound = float.MaxValue;
                    float maxFound = 0;
                    bool hasOut = false;
                    foreach (var p in s.TextFrame.Paragraphs)
                        foreach (var r in p.Runs)
                        {
                            if (r.SizePt <= 0) continue;
                            if (r.SizePt < minSize || r.SizePt > maxSize) hasOut = true;
                            if (r.SizePt < minFound) minFound = r.SizePt;
                            if (r.SizePt > maxFound) maxFound = r.SizePt;
                        }
                    // One result per shape; the seen range covers all sized runs, so runs of 6pt
                    // and 12pt with defaults report "seen 6.0-12.0pt".
                    if (hasOut)
                    {
                        yield return CreateResult(slide, s,
                            string.Format("Text in '{0}' has font size(s) outside [{1}, {2}] ", s.Name, minSize, maxSize) +
                            string.Format("(seen {0:F1}-{1:F1}pt).", minFound, maxFound),
                            string.Format("Clamp the font sizes to the [{0}, {1}]pt range.", minSize, maxSize));
                    }
                }
            }
        }
    }

    public sealed class MultipleSlideMastersRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "template.multiple_slide_masters"; } }

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            // Distinct uses the default case-sensitive string comparer, and a null name list
            // becomes empty, so no result is produced.
            var masters = snapshot.SlideMasterNames?.Distinct().ToList() ?? new List<string>();
            if (masters.Count > 1)
            {
                // The deck-wide result is attached to a new SlideSnapshot with Index 0 and no
                // shape, since it belongs to no single slide.
                yield return CreateResult(new SlideSnapshot { Index = 0 }, null,
                    string.Format("Deck contains {0} slide masters: {1}.", masters.Count, string.Join(", ", masters)),
                    "Consolidate to a single slide master for consistent formatting.");
            }
        }
    }

    public sealed class SlideNumbersRunner : CheckRunnerBase
    {
        public override string RuleId { get { return "template.slide_numbers"; } }

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                // Only slide.Shapes is searched, not AllShapes, and IsIgnored is not applied; a
                // slide counts as having content when some shape has text and is either not a
                // placeholder or a placeholder whose type is neither 13 nor 15.
                bool hasContent = slide.Shapes.Any(s => s.TextFrame?.HasText == true && (!s.IsPlaceholder || (s.PlaceholderType != 13 && s.PlaceholderType != 15)));
                // Slides without such content are never asked for a slide number.
                if (!hasContent) continue;
                // A slide number is found by placeholder type 10 or by a shape name starting with
                // "Slide Number" in any case; a null name is treated as empty so StartsWith cannot
                // throw.
                bool hasSlideNumber = slide.Shapes.Any(s => s.IsPlaceholder && s.PlaceholderType == 10)
                                       || slide.Shapes.Any(s => (s.Name ?? string.Empty).StartsWith("Slide Number", StringComparison.OrdinalIgnoreCase));
                if (!hasSlideNumber)
                {
                    // The message prints slide.Index exactly as stored in the snapshot.
                    yield return CreateResult(slide, null,
                        string.Format("Slide {0} is missing a slide number.", slide.Index),
                        "Insert → Header & Footer → enable Slide number.");
                }
            }
        }
    }
}
