/*
 * Scans deck text line by line, taking the current slide from "=== SLIDE n ===" headers, and
 * collects placeholder tokens and spreadsheet error values as review findings. Run maps each line
 * to the slides it stands for and turns each regex match into a normalized token. Add keeps the
 * first line seen for each token and slide set. ToFinding then turns each kept hit into a
 * Confirmed "local-check" finding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Mechanical checks on the extracted deck text that need no model: literal placeholder
    /// tokens (TBD, TBC, XX, ???, lorem ipsum) and spreadsheet error values (#REF!, #DIV/0!, ...).
    /// The reviewer prompt tells the model these are already covered.
    /// </summary>
    public static class AiDeterministicChecks
    {
        /// <summary>
        /// The number in a header replaces the current slide; lines before any header stay at slide
        /// 0.
        /// </summary>
        private static readonly Regex SlideHeaderRegex = new Regex(@"^=== SLIDE (\d+) ===\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a recurring-text list entry and captures the first and last slide of its range,
        /// such as "(slides 2-5)".
        /// </summary>
        private static readonly Regex RecurringRegex = new Regex(@"^- "".*"" \(slides (\d+)-(\d+)\)\s*$", RegexOptions.Compiled);

        /// <summary>
        /// TBD and TBC match in any case as whole words. XX runs match in upper case only and may
        /// carry a unit suffix (XXm, XXbn). They may follow a symbol such as $ but not a letter, so
        /// "XXL" and "maXX" are not taken.
        /// </summary>
        private static readonly Regex PlaceholderRegex = new Regex(
            @"(?<![A-Za-z0-9])(?i:TBD|TBC)(?![A-Za-z0-9])|(?<![A-Za-z])XX+(?:mm|bn|m|b|k)?(?![A-Za-z0-9])|\?{3,}|\blorem\s+ipsum\b",
            RegexOptions.Compiled);
        /// <summary>
        /// The \b after N/A keeps #N/A from matching when letters follow it directly, as in
        /// "#N/Abc".
        /// </summary>
        private static readonly Regex ExcelErrorRegex = new Regex(
            @"#(?:REF!|DIV/0!|N/A\b|VALUE!|NAME\?|NUM!|NULL!|SPILL!|CALC!|GETTING_DATA)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Runs the checks over deck text made of "=== SLIDE n ===" sections. Returns one finding
        /// per token per slide (a token in the recurring-text header counts for its slide range),
        /// never null. Text before the first slide header, other than the recurring-text list, is
        /// not checked.
        /// </summary>
        public static List<AiReviewFinding> Run(string deckContent)
        {
            // The key is built from the token and the slide list and compared without regard to
            // case, so each token is reported once per slide set.
            var hits = new Dictionary<string, Hit>(StringComparer.OrdinalIgnoreCase);
            int slide = 0;
            foreach (string raw in (deckContent ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                Match header = SlideHeaderRegex.Match(line);
                if (header.Success)
                {
                    slide = int.Parse(header.Groups[1].Value, CultureInfo.InvariantCulture);
                    continue;
                }
                List<int> slides;
                // Recurring-text entries are read only before the first slide header. After that,
                // such a line is checked as ordinary text of its slide.
                Match recurring = slide == 0 ? RecurringRegex.Match(line) : Match.Empty;
                if (recurring.Success)
                {
                    int from = int.Parse(recurring.Groups[1].Value, CultureInfo.InvariantCulture);
                    int to = int.Parse(recurring.Groups[2].Value, CultureInfo.InvariantCulture);
                    // Slides 2-5 give [2,3,4,5]. A reversed range such as 5-3 falls back to the
                    // single slide 5 through Math.Max.
                    slides = Enumerable.Range(from, Math.Max(1, to - from + 1)).ToList();
                }
                else if (slide > 0) slides = new List<int> { slide };
                else continue;

                foreach (Match m in ExcelErrorRegex.Matches(line)) Add(hits, m.Value.ToUpperInvariant(), true, slides, line);
                foreach (Match m in PlaceholderRegex.Matches(line))
                {
                    // Variants are merged into one token: "????" becomes "???", "XXXm" becomes
                    // "XX", any "Lorem Ipsum" becomes "lorem ipsum", and "tbd" becomes "TBD".
                    string token = m.Value.StartsWith("?", StringComparison.Ordinal) ? "???"
                        : m.Value.StartsWith("X", StringComparison.Ordinal) ? "XX"
                        : m.Value.IndexOf("ipsum", StringComparison.OrdinalIgnoreCase) >= 0 ? "lorem ipsum"
                        : m.Value.ToUpperInvariant();
                    Add(hits, token, false, slides, line);
                }
            }
            return hits.Values.Select(ToFinding).ToList();
        }

        private static void Add(Dictionary<string, Hit> hits, string token, bool excelError, List<int> slides, string line)
        {
            // Example keys are "XX|3" and "TBC|2,3,4,5". A later line with the same key is
            // dropped, so the first line stays as the evidence.
            string key = token + "|" + string.Join(",", slides);
            if (!hits.ContainsKey(key))
                hits[key] = new Hit { Token = token, ExcelError = excelError, Slides = slides, Line = line.Trim() };
        }

        private static AiReviewFinding ToFinding(Hit hit)
        {
            // Evidence longer than 200 characters is cut to 200 and an ellipsis is added.
            string evidence = hit.Line.Length > 200 ? hit.Line.Substring(0, 200) + "…" : hit.Line;
            // Spreadsheet errors are rated High and placeholders Medium. Because the checks are
            // mechanical, every finding has High confidence.
            return new AiReviewFinding
            {
                Slides = hit.Slides,
                Category = "Completeness",
                Severity = hit.ExcelError ? "High" : "Medium",
                Confidence = "High",
                Disposition = AiFindingDisposition.Confirmed,
                DetectionSource = "local-check",
                Issue = hit.ExcelError
                    ? "Spreadsheet error value " + hit.Token + " is shown on the slide."
                    : "Placeholder text \"" + hit.Token + "\" is left on the slide.",
                Evidence = evidence,
                Fix = hit.ExcelError
                    ? "Fix the source formula or link, then refresh the figure."
                    : "Replace the placeholder with the final content."
            };
        }

        private class Hit
        {
            public string Token;
            public bool ExcelError;
            public List<int> Slides;
            public string Line;
        }
    }
}
