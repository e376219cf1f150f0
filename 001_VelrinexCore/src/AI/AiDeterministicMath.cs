using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Offline arithmetic tie-out on the extracted deck text: table totals that do not equal
    /// their components, percentage breakdowns that do not sum to 100%, and growth rates or CAGRs
    /// that do not follow from the start and end values beside them. Every check allows one unit
    /// of rounding in the last displayed digit of each figure, and anything it cannot read is
    /// skipped rather than reported.
    /// </summary>
    public static class AiDeterministicMath
    {
        private static readonly Regex SlideHeaderRegex = new Regex(@"^=== SLIDE (\d+) ===\s*$", RegexOptions.Compiled);
        private static readonly Regex TableRegex = new Regex(@"^TABLE \d+x\d+ source=""(?<name>(?:[^""\\]|\\.)*)"":\s*$", RegexOptions.Compiled);
        private static readonly Regex ChartRegex = new Regex(@"^CHART source=""(?:[^""\\]|\\.)*""(?: ""(?<title>.*)"")?\s*$", RegexOptions.Compiled);
        private static readonly Regex SeriesRegex = new Regex(@"^CHART SERIES ""(?<name>(?:[^""\\]|\\.)*)"": (?<points>.*)$", RegexOptions.Compiled);
        private static readonly Regex PointSplitRegex = new Regex(@"(?<!\\) \| ", RegexOptions.Compiled);

        private static readonly Regex TotalLabelRegex = new Regex(@"^\s*(?:grand\s+|sub-?\s*)?total\b|\btotal\s*$|^\s*sum\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TotalColumnRegex = new Regex(@"^\s*(?:grand\s+)?(?:total|sum)\s*(?:\(.*\))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NotATotalRegex = new Regex(@"addressable|return|%|\bof total\b|\bper\b|/|change|growth|cagr|average|avg", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SubtractRegex = new Regex(@"^\s*(?:less\b|minus\b|\(-\)|-\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ShareRegex = new Regex(@"\b(?:share|mix|ownership|split|allocation|breakdown|composition|stake|weight(?:ing)?)s?\b|% of|of total", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex NotShareRegex = new Regex(@"growth|margin|yoy|change|cagr|irr|return|yield|rate|market", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex GrowthLabelRegex = new Regex(@"growth|\byoy\b|y/y|% change|\bchg\b|cagr|Δ", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex GrowthWordsRegex = new Regex(@"growth|\byoy\b|y/y|change|\bchg\b|\brate\b|annual|\bin\b|%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex YearRegex = new Regex(@"^(?:(?:FY|CY)\s*'?(?<y>\d{2}|\d{4})|(?<y>(?:19|20)\d{2}))\s*[AEPB]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FourDigitYearRegex = new Regex(@"\b(?:19|20)\d{2}\b", RegexOptions.Compiled);

        private const string Value = @"[$€£¥]?\d[\d,]*(?:\.\d+)?(?:\s?(?:bn|mm|mn|m|k|b|million|billion|thousand)\b|%)?";
        private static readonly Regex FromToRegex = new Regex(
            @"\bfrom\s+(?<a>" + Value + @")(?:\s+in\s+(?<y1>(?:FY|CY)?\s*'?\d{2,4}[AEP]?))?\s+to\s+(?<b>" + Value + @")(?:\s+in\s+(?<y2>(?:FY|CY)?\s*'?\d{2,4}[AEP]?))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex PercentRegex = new Regex(@"[-+−]?\d+(?:\.\d+)?\s?%", RegexOptions.Compiled);
        private static readonly Regex AnnualRegex = new Regex(@"\bcagr\b|annual|per year|a year|p\.a\.", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FillerRegex = new Regex(
            @"^(?:[\s,()+\-−:]|\b(?:a|an|or|up|down|by|of|at|representing|reflecting|implying|cagr|growth|yoy|annual(?:ly)?|p\.a\.|per|year|increase|decrease|decline|i\.e\.)\b)*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex GrowthWordRegex = new Regex(@"\b(?:grew|grow(?:s|th|ing)?|increas\w*|ros[ee]|declin\w*|decreas\w*|fell|cagr)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Scans deck text made of "=== SLIDE n ===" sections with TABLE, CHART and text lines,
        /// and returns each arithmetic mismatch as a Confirmed conflict with a stable
        /// "math-" candidate ID. Returns an empty sequence for blank text.
        /// </summary>
        public static IEnumerable<AiMetricConflict> FindCandidates(string deckContent)
        {
            var found = new Dictionary<string, AiMetricConflict>(StringComparer.Ordinal);
            int slide = 0;
            string[] lines = (deckContent ?? "").Replace("\r", "").Split('\n');
            string chartTitle = "";
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                Match m = SlideHeaderRegex.Match(line);
                if (m.Success) { slide = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); continue; }
                if (slide == 0) continue;

                if ((m = TableRegex.Match(line)).Success)
                {
                    var rows = new List<string[]>();
                    while (i + 1 < lines.Length && lines[i + 1].StartsWith("|", StringComparison.Ordinal))
                        rows.Add(lines[++i].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray());
                    CheckTable(found, slide, "table '" + m.Groups["name"].Value + "'", rows);
                }
                else if ((m = ChartRegex.Match(line)).Success) chartTitle = m.Groups["title"].Value;
                else if ((m = SeriesRegex.Match(line)).Success) CheckSeries(found, slide, chartTitle, m.Groups["name"].Value, m.Groups["points"].Value);
                else CheckText(found, slide, line);
            }
            return found.Values.ToList();
        }

        // ---------------------------------------------------------------- tables

        private static void CheckTable(Dictionary<string, AiMetricConflict> found, int slide, string source, List<string[]> rows)
        {
            if (rows.Count < 2) return;
            int width = rows.Max(r => r.Length);
            string[] header = IsHeader(rows[0]) ? rows[0] : new string[0];
            int first = header.Length > 0 ? 1 : 0;
            Func<string[], int, string> cell = (row, c) => c < row.Length ? row[c] : "";
            Func<int, string> columnName = c => c < header.Length && header[c].Length > 0 ? header[c] : "column " + (c + 1);

            // Total rows against the rows above them, column by column.
            for (int c = 1; c < width; c++)
            {
                if (GrowthLabelRegex.IsMatch(cell(header, c))) continue;
                for (int r = first; r < rows.Count; r++)
                {
                    if (!IsTotalLabel(cell(rows[r], 0)) || !Figure.TryRead(cell(rows[r], c), out Figure total)) continue;
                    var sinceLast = new List<Figure>();
                    var allRows = new List<Figure>();
                    var subtotals = new List<Figure>();
                    for (int k = first; k < r; k++)
                    {
                        if (!Figure.TryRead(cell(rows[k], c), out Figure part) || part.Percent != total.Percent) continue;
                        if (IsTotalLabel(cell(rows[k], 0))) { subtotals.Add(part); sinceLast.Clear(); continue; }
                        if (SubtractRegex.IsMatch(cell(rows[k], 0)) && part.Number > 0) part = part.Negated();
                        sinceLast.Add(part);
                        allRows.Add(part);
                    }
                    string label = (cell(rows[r], 0) + " (" + columnName(c) + ")").Trim();
                    var readings = new List<List<Figure>> { allRows, subtotals.Concat(sinceLast).ToList() };
                    for (int n = 2; n < sinceLast.Count; n++) readings.Add(sinceLast.Skip(sinceLast.Count - n).ToList());
                    CheckSum(found, slide, source + ", row " + (r + 1), label, total, sinceLast, readings.ToArray());
                }
            }

            // Total columns against the columns to their left, row by row. Only a plain "Total"
            // column counts: a "Total assets" column is a metric of its own.
            for (int c = 2; c < header.Length; c++)
            {
                if (!TotalColumnRegex.IsMatch(header[c])) continue;
                for (int r = first; r < rows.Count; r++)
                {
                    if (!Figure.TryRead(cell(rows[r], c), out Figure total)) continue;
                    var parts = new List<Figure>();
                    for (int k = c - 1; k >= 1 && !TotalColumnRegex.IsMatch(header[k]); k--)
                        if (Figure.TryRead(cell(rows[r], k), out Figure part) && part.Percent == total.Percent) parts.Add(part);
                    string label = (cell(rows[r], 0) + " (" + header[c] + ")").Trim();
                    CheckSum(found, slide, source + ", row " + (r + 1), label, total, parts);
                }
            }

            // Share columns with no total row must add up to 100%.
            for (int c = 1; c < header.Length; c++)
            {
                if (!ShareRegex.IsMatch(header[c]) || NotShareRegex.IsMatch(header[c])) continue;
                if (rows.Skip(first).Any(r => IsTotalLabel(cell(r, 0)) || YearOf(cell(r, 0), out _))) continue;
                CheckShares(found, slide, source + ", " + header[c], header[c], rows.Skip(first).Select(r => cell(r, c)).ToList());
            }

            CheckTableGrowth(found, slide, source, rows, header, first, width);
        }

        /// <summary>
        /// Growth in a table, in either layout: a growth column after year columns
        /// ("| Revenue | 100 | 120 | 20% |"), or a growth row under the value row it measures
        /// ("| % growth | | 20% |").
        /// </summary>
        private static void CheckTableGrowth(Dictionary<string, AiMetricConflict> found, int slide, string source,
            List<string[]> rows, string[] header, int first, int width)
        {
            Func<string[], int, string> cell = (row, c) => c < row.Length ? row[c] : "";
            var years = new Dictionary<int, int>();
            for (int c = 1; c < header.Length; c++)
                if (YearOf(header[c], out int year)) years[c] = year;

            for (int c = 2; c < header.Length; c++)
            {
                if (!GrowthLabelRegex.IsMatch(header[c])) continue;
                List<int> before = years.Keys.Where(k => k < c).OrderBy(k => k).ToList();
                if (before.Count < 2) continue;
                bool cagr = header[c].IndexOf("cagr", StringComparison.OrdinalIgnoreCase) >= 0;
                int from = cagr ? before[0] : before[before.Count - 2], to = before[before.Count - 1];
                int periods = cagr ? Math.Max(1, years[to] - years[from]) : 1;
                for (int r = first; r < rows.Count; r++)
                    CheckGrowth(found, slide, source + ", row " + (r + 1), (cell(rows[r], 0) + " " + header[c]).Trim(),
                        cell(rows[r], from), cell(rows[r], to), periods, cell(rows[r], c));
            }

            for (int r = Math.Max(first, 1); r < rows.Count; r++)
            {
                string label = cell(rows[r], 0);
                if (!GrowthLabelRegex.IsMatch(label) || label.IndexOf("cagr", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string[] values = rows[r - 1];
                // "Revenue growth" must sit under a revenue row; a bare "% growth" measures the row above.
                string[] named = Words(GrowthWordsRegex.Replace(label, " "));
                if (named.Length > 0 && !named.Intersect(Words(cell(values, 0))).Any()) continue;
                for (int c = 2; c < width; c++)
                    CheckGrowth(found, slide, source + ", row " + (r + 1) + " " + (c < header.Length && header[c].Length > 0 ? header[c] : "column " + (c + 1)),
                        (cell(values, 0) + " " + label + " " + (c < header.Length ? header[c] : "")).Trim(),
                        cell(values, c - 1), cell(values, c), 1, cell(rows[r], c));
            }
        }

        private static string[] Words(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), @"[^a-z]+").Where(w => w.Length > 1).ToArray();
        }

        private static bool IsHeader(string[] row)
        {
            if (row.Length == 0 || row[0].Length == 0) return true;
            return row.Skip(1).Any(c => c.Length > 0 && (YearOf(c, out _) || !Figure.TryRead(c, out _)));
        }

        private static bool IsTotalLabel(string label)
        {
            return TotalLabelRegex.IsMatch(label ?? "") && !NotATotalRegex.IsMatch(label ?? "");
        }

        private static bool YearOf(string text, out int year)
        {
            year = 0;
            Match m = YearRegex.Match((text ?? "").Trim());
            if (!m.Success) return false;
            year = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
            if (year < 100) year += 2000;
            return true;
        }

        // ---------------------------------------------------------------- charts and text

        private static void CheckSeries(Dictionary<string, AiMetricConflict> found, int slide, string chartTitle, string series, string points)
        {
            string context = chartTitle + " " + series;
            if (!ShareRegex.IsMatch(context) || NotShareRegex.IsMatch(context)) return;
            string[] pairs = PointSplitRegex.Split(points);
            // A series over periods is one share through time, not a breakdown.
            if (pairs.Any(p => YearOf(p.Substring(0, Math.Max(0, p.LastIndexOf('='))), out _))) return;
            List<string> values = pairs.Select(p => p.Substring(p.LastIndexOf('=') + 1).Trim()).ToList();
            string label = string.IsNullOrWhiteSpace(chartTitle) ? series : chartTitle + " - " + series;
            CheckShares(found, slide, "chart series '" + series + "'", label, values);
        }

        private static void CheckText(Dictionary<string, AiMetricConflict> found, int slide, string line)
        {
            if (line.StartsWith("TITLE: ", StringComparison.Ordinal)) line = line.Substring(7);
            if (!GrowthWordRegex.IsMatch(line)) return;
            // "from 2020 to 2024" is a period, not a pair of values; the first pair of figures counts.
            Match m = FromToRegex.Matches(line).Cast<Match>()
                .FirstOrDefault(x => Figure.TryRead(x.Groups["a"].Value, out _) && Figure.TryRead(x.Groups["b"].Value, out _));
            if (m == null) return;
            // The stated rate is a percentage joined to the from/to span by filler words only
            // ("grew 15% from", "to $120m, a 10% CAGR"), so a rate of another metric is not taken.
            Match stated = PercentRegex.Matches(line).Cast<Match>().FirstOrDefault(p =>
                (p.Index + p.Length <= m.Index && FillerRegex.IsMatch(line.Substring(p.Index + p.Length, m.Index - p.Index - p.Length))) ||
                (p.Index >= m.Index + m.Length && FillerRegex.IsMatch(line.Substring(m.Index + m.Length, p.Index - m.Index - m.Length))));
            if (stated == null) return;
            List<int> years = new List<int>();
            if (YearOf(m.Groups["y1"].Value, out int y1) && YearOf(m.Groups["y2"].Value, out int y2)) years.AddRange(new[] { y1, y2 });
            else years.AddRange(FourDigitYearRegex.Matches(line).Cast<Match>().Select(y => int.Parse(y.Value, CultureInfo.InvariantCulture)).Distinct().Take(2));
            int span = years.Count == 2 ? Math.Abs(years[1] - years[0]) : 0;
            bool annual = AnnualRegex.IsMatch(line);
            if (annual && span == 0) return;
            // A rate over several years is read as annual when the line says so, else either way.
            CheckGrowth(found, slide, "text", Shorten(line), m.Groups["a"].Value, m.Groups["b"].Value,
                annual ? span : 1, stated.Value.Replace("−", "-"), span > 1 && !annual ? span : 0);
        }

        // ---------------------------------------------------------------- the three checks

        /// <summary>
        /// Reports the total when it equals none of the candidate sums. The first candidate must
        /// have two or more parts; the others are alternative readings (all rows, subtotals plus
        /// loose rows, only the last few rows above the total) that also tie a total out. A
        /// percentage total other than 100% is an average or a margin, not a sum, and is skipped.
        /// </summary>
        private static void CheckSum(Dictionary<string, AiMetricConflict> found, int slide, string source, string label,
            Figure total, List<Figure> parts, params List<Figure>[] alternatives)
        {
            if (parts.Count < 2) return;
            if (total.Percent && Math.Abs(total.Number - 100) > total.Tolerance) return;
            foreach (List<Figure> sum in new[] { parts }.Concat(alternatives))
                if (sum.Count >= 2 && Ties(total, sum)) return;
            double computed = parts.Sum(p => p.Number);
            // A sum far from the total means the rows above are not its components (a list of
            // KPIs ending in "Total assets"), not a slip in the arithmetic.
            if (Math.Abs(computed - total.Number) > Math.Abs(total.Number) / 2) return;
            Add(found, slide, "total", source, label, total.Raw, label,
                Figure.Format(computed, total.Number != 0 ? total : parts[0]), "sum of " + parts.Count + " components", source);
        }

        /// <summary>A breakdown of two or more percentages that sums to 90-110% but not to 100%.</summary>
        private static void CheckShares(Dictionary<string, AiMetricConflict> found, int slide, string source, string label, List<string> cells)
        {
            var parts = new List<Figure>();
            foreach (string text in cells.Where(c => c.Length > 0))
            {
                if (!Figure.TryRead(text, out Figure part) || !part.Percent) return;
                parts.Add(part);
            }
            if (parts.Count < 2) return;
            double sum = parts.Sum(p => p.Number);
            if (sum < 90 || sum > 110) return;
            var hundred = new Figure { Number = 100, Tolerance = parts.Max(p => p.Tolerance), Percent = true, Raw = "100%" };
            if (Ties(hundred, parts)) return;
            Add(found, slide, "share", source, label, Figure.Format(sum, parts[0]), "sum of the " + parts.Count + " percentages",
                "100%", "a complete breakdown", source);
        }

        /// <summary>
        /// Compares a stated growth rate (or CAGR over periods years) with the one implied by the
        /// start and end values, taking the rounding range of all three figures.
        /// </summary>
        private static void CheckGrowth(Dictionary<string, AiMetricConflict> found, int slide, string source, string label,
            string startText, string endText, int periods, string statedText, int otherPeriods = 0)
        {
            if (!Figure.TryRead(startText, out Figure start) || !Figure.TryRead(endText, out Figure end) ||
                !Figure.TryRead(statedText, out Figure stated)) return;
            if (start.Percent || end.Percent || !stated.Percent || start.Number <= 0 || end.Number <= 0) return;
            if (Fits(start, end, stated, periods) || (otherPeriods > 0 && Fits(start, end, stated, otherPeriods))) return;
            double implied = (Math.Pow(end.Number / start.Number, 1.0 / periods) - 1) * 100;
            string kind = periods > 1 ? periods.ToString(CultureInfo.InvariantCulture) + "-year CAGR" : "growth";
            Add(found, slide, "growth", source, label, stated.Raw, label,
                implied.ToString("0.0", CultureInfo.InvariantCulture) + "%", kind + " implied by " + start.Raw + " to " + end.Raw, source);
        }

        private static bool Fits(Figure start, Figure end, Figure stated, int periods)
        {
            Func<double, double, double> rate = (a, b) => (Math.Pow(b / a, 1.0 / periods) - 1) * 100;
            double low = rate(start.Number + start.Tolerance / 2, Math.Max(1e-12, end.Number - end.Tolerance / 2));
            double high = rate(Math.Max(1e-12, start.Number - start.Tolerance / 2), end.Number + end.Tolerance / 2);
            // Only the size is compared: a decline may be written with or without its minus sign.
            double least = low <= 0 && high >= 0 ? 0 : Math.Min(Math.Abs(low), Math.Abs(high));
            double most = Math.Max(Math.Abs(low), Math.Abs(high));
            double s = Math.Abs(stated.Number);
            return s >= least - stated.Tolerance && s <= most + stated.Tolerance;
        }

        private static bool Ties(Figure total, List<Figure> parts)
        {
            double sum = parts.Sum(p => p.Number);
            // Each rounded figure is off by at most half its last unit; never allow less than one
            // unit of the total's last digit.
            double allowed = Math.Max(total.Tolerance, (total.Tolerance + parts.Sum(p => p.Tolerance)) / 2);
            return Math.Abs(sum - total.Number) <= allowed + (Math.Abs(sum) + Math.Abs(total.Number)) * 1e-9;
        }

        private static void Add(Dictionary<string, AiMetricConflict> found, int slide, string kind, string source, string label,
            string statedValue, string statedLabel, string computedValue, string computedLabel, string sourceRef)
        {
            string key = "math|" + kind + "|" + slide.ToString(CultureInfo.InvariantCulture) + "|" + source + "|" + label;
            string id = CandidateId(key);
            if (found.ContainsKey(id)) return;
            found[id] = new AiMetricConflict
            {
                CandidateId = id,
                Key = key,
                Label = label,
                Disposition = AiMetricConflictDisposition.Confirmed,
                Mentions = new List<AiMetricMention>
                {
                    new AiMetricMention { Slide = slide, Label = statedLabel, Value = statedValue, SourceRef = sourceRef, SourceKind = "stated" },
                    new AiMetricMention { Slide = slide, Label = computedLabel, Value = computedValue, SourceRef = "recomputed", SourceKind = "computed" }
                }
            };
        }

        /// <summary>32-bit FNV-1a of the key, so a re-run gives the same ID for the same mismatch.</summary>
        private static string CandidateId(string key)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in key) hash = (hash ^ c) * 16777619;
                return "math-" + hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        private static string Shorten(string text)
        {
            text = text.Trim();
            return text.Length > 80 ? text.Substring(0, 80) + "…" : text;
        }

        /// <summary>One figure as written: its value, one unit of its last digit, and whether it is a percentage.</summary>
        private class Figure
        {
            private static readonly Regex Digits = new Regex(@"\d[\d,]*(?:\.\d+)?", RegexOptions.Compiled);

            public string Raw;
            public double Number;
            public double Tolerance;
            public bool Percent;

            /// <summary>Reads a plain figure; years, multiples (8.5x) and text are refused.</summary>
            public static bool TryRead(string text, out Figure figure)
            {
                figure = null;
                string raw = (text ?? "").Trim();
                if (raw.Length == 0 || raw.EndsWith("x", StringComparison.OrdinalIgnoreCase) || YearRegex.IsMatch(raw)) return false;
                if (!AiMetricInventory.TryParseValue(raw.Replace("−", "-"), out double number, out double tolerance)) return false;
                figure = new Figure { Raw = raw, Number = number, Tolerance = tolerance, Percent = raw.Contains("%") };
                return true;
            }

            public Figure Negated()
            {
                return new Figure { Raw = Raw, Number = -Number, Tolerance = Tolerance, Percent = Percent };
            }

            /// <summary>Writes a value in the style of a sample figure: its symbol, separators, decimals and suffix.</summary>
            public static string Format(double value, Figure sample)
            {
                Match m = Digits.Match(sample.Raw);
                if (!m.Success) return value.ToString("0.##", CultureInfo.InvariantCulture);
                double shown = double.Parse(m.Value.Replace(",", ""), CultureInfo.InvariantCulture);
                double scale = shown != 0 ? Math.Abs(sample.Number / shown) : 1;
                int dot = m.Value.IndexOf('.');
                string pattern = (m.Value.Contains(",") ? "#,0" : "0") + (dot >= 0 ? "." + new string('0', m.Value.Length - dot - 1) : "");
                string prefix = sample.Raw.Substring(0, m.Index).Replace("(", "").Replace("-", "").Replace("−", "");
                string suffix = sample.Raw.Substring(m.Index + m.Length).Replace(")", "");
                return (value < 0 ? "-" : "") + prefix + (Math.Abs(value) / scale).ToString(pattern, CultureInfo.InvariantCulture) + suffix;
            }
        }
    }
}
