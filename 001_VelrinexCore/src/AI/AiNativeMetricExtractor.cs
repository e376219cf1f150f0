/*
 * Turns slide text, table cells and chart series into AiMetricMention records for deal metrics
 * such as EBITDA, IRR, MOIC, leverage and equity amounts. ExtractText does the core work: it
 * splits IRR/MOIC pairs, ties each alias label found by FindLabels to the nearest unused value,
 * and falls back to a single "label: value" line. ExtractTable rewrites each data cell as such
 * text and feeds it to ExtractText, while ExtractChartSeries calls CreateMention directly for each
 * point. CreateMention and ApplyDimensions derive the canonical metric, normalized value, period,
 * scenario, scope, adjustment basis, currency and unit, and SetMetricId must run after any of
 * these change because the id is built from them. Every public extractor ends with Deduplicate,
 * and period hints, value parsing and part normalization come from AiMetricInventory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// The only static state is the alias table and the compiled regexes, all assigned once when
    /// the type initializes.
    /// </summary>
    public static class AiNativeMetricExtractor
    {
        /// <summary>
        /// Pairs a canonical metric name with a case-insensitive pattern; several aliases may share
        /// one canonical name, as the two ebitda margin entries do.
        /// </summary>
        private sealed class Alias
        {
            public string Canonical;
            public Regex Pattern;

            public Alias(string canonical, string pattern)
            {
                Canonical = canonical;
                Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }
        }

        /// <summary>
        /// One alias match inside a text, kept with its alias so FindLabels can compare spans and
        /// ExtractText can read the canonical name.
        /// </summary>
        private sealed class LabelHit
        {
            public Alias Alias;
            public Match Match;
        }

        /// <summary>
        /// Order matters because CanonicalMetric returns the first alias that matches a label.
        /// "EV/EBITDA" hits ev ebitda before ebitda, "Debt/EBITDA" hits leverage before ebitda, and
        /// "enterprise value to EBITDA" hits ev ebitda before enterprise value.
        /// </summary>
        private static readonly Alias[] Aliases = new[]
        {
            new Alias("ebitda margin", @"\b(?:adjusted|adj\.?)[ \t]+ebitda[ \t]+(?:margin|%)\b"),
            new Alias("ebitda margin", @"\bebitda[ \t]+(?:margin\b|%)"),
            new Alias("ev ebitda", @"\b(?:(?:t?ev)[ \t]*/[ \t]*ebitda|enterprise[ \t]+value[ \t]+to[ \t]+ebitda)\b"),
            new Alias("moic", @"\b(?:moic|multiple[ \t]+of[ \t]+invested[ \t]+capital)\b"),
            new Alias("irr", @"\b(?:(?:net|gross)[ \t]+)?irr\b|\binternal[ \t]+rate[ \t]+of[ \t]+return\b"),
            new Alias("sponsor equity", @"\bsponsor[ \t]+(?:equity|contribution|investment)\b"),
            new Alias("gp commitment", @"\b(?:gp|general[ \t]+partner)[ \t]+commitment\b"),
            new Alias("lp commitment", @"\b(?:lp|limited[ \t]+partner)[ \t]+commitment\b"),
            new Alias("rollover equity", @"\b(?:rollover|seller)[ \t]+equity\b"),
            new Alias("co-invest equity", @"\b(?:co[ -]?invest(?:ment)?|coinvest(?:ment)?)[ \t]+equity\b"),
            new Alias("fund equity", @"\bfund[ \t]+(?:equity|contribution|investment)\b"),
            new Alias("equity need", @"\b(?:equity[ \t]+(?:needs?|check|required|requirement|funding[ \t]+requirement|contribution)|required[ \t]+equity(?:[ \t]+capital)?|total[ \t]+equity[ \t]+required)\b"),
            new Alias("enterprise value", @"\b(?:enterprise[ \t]+value|transaction[ \t]+value)\b"),
            new Alias("equity value", @"\bequity[ \t]+value\b"),
            new Alias("purchase price", @"\b(?:purchase[ \t]+price|acquisition[ \t]+price)\b"),
            new Alias("leverage", @"\b(?:net[ \t]+|gross[ \t]+|total[ \t]+)?leverage\b|\bdebt[ \t]*/[ \t]*ebitda\b"),
            new Alias("ebitda", @"\b(?:(?:adjusted|adj\.?)\s+)?ebitda\b"),
            new Alias("revenue", @"\b(?:(?:net|gross|total)\s+)?(?:revenue|sales)\b"),
            new Alias("total sources", @"\btotal[ \t]+sources\b"),
            new Alias("total uses", @"\btotal[ \t]+uses\b")
        };

        /// <summary>
        /// Matches one numeric token: an optional currency sign, optional parentheses and sign,
        /// digits with thousands commas and decimals, then an optional unit such as %, x, bps or a
        /// scale word. The lookarounds stop matches inside words, so "FY2024" or "Q3" yield
        /// nothing, while "$1,250.5mm", "(3.2)x" and "25%" each match whole.
        /// </summary>
        private static readonly Regex ValueRegex = new Regex(
            @"(?<![A-Za-z0-9])(?:[$€£¥]\s*)?\(?[-+~]?\d[\d,]*(?:\.\d+)?\)?\s*(?:%|x|bps?|basis\s+points|tn|trillion|bn|bil|billion|mm|mn|million|m|thousand|k)?(?![A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Finds a percent followed by a multiple, joined by /, |, a comma or "and", as in "22% /
        /// 2.8x"; the pair is read as IRR then MOIC.
        /// </summary>
        private static readonly Regex PairReturnsRegex = new Regex(
            @"(?<percent>\(?[-+~]?\d[\d,]*(?:\.\d+)?\)?\s*%)\s*(?:/|\||,|and)\s*(?<multiple>\(?[-+~]?\d[\d,]*(?:\.\d+)?\)?\s*x)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Scenario words, optionally followed by "case"; ExtractScope and IsOnlyDimension use it
        /// to strip scenario text.
        /// </summary>
        private static readonly Regex ScenarioRegex = new Regex(
            @"\b(?<scenario>sponsor|management|base|downside|upside|bear|bull)(?:\s+case)?\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole line of the form "label: value", also with =, an en dash or an em dash.
        /// The label starts with a letter and runs 2 to 71 characters, and the lazy label stops at
        /// the first separator.
        /// </summary>
        private static readonly Regex SimplePairRegex = new Regex(
            @"^(?<label>[A-Za-z][A-Za-z0-9 &/().%'-]{1,70}?)\s*(?::|=|–|—)\s*(?<value>.+)$",
            RegexOptions.Compiled);

        public static bool ContainsValue(string text)
        {
            // Blank text never counts as holding a value.
            return !String.IsNullOrWhiteSpace(text) && ValueRegex.IsMatch(text);
        }

        public static bool ContainsKnownMetric(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) return false;
            // True when any alias matches anywhere in the text; used to decide whether a row
            // label, column header or series name names the metric.
            return Aliases.Any(a => a.Pattern.IsMatch(text));
        }

        /// <summary>
        /// Works on one text block after collapsing its whitespace. Three passes feed one list:
        /// IRR/MOIC pairs, alias labels matched to nearby values, and, only when both found
        /// nothing, a lone "label: value" line. The result is deduplicated, so a value found by two
        /// passes with matching dimensions is kept once, in the order first seen.
        /// </summary>
        public static List<AiMetricMention> ExtractText(
            int slide,
            string text,
            string surroundingContext,
            string sourceRef,
            string sourceKey)
        {
            var result = new List<AiMetricMention>();
            // Slide numbers must be positive; Deduplicate would drop any mention with slide 0 in
            // any case.
            if (slide <= 0 || String.IsNullOrWhiteSpace(text)) return result;

            var clean = Collapse(text);
            // Context is the surrounding text followed by this text, with blanks skipped; it feeds
            // period, scenario, scale and currency inference but never supplies values.
            var context = Collapse(String.Join(" ", new[] { surroundingContext, clean }.Where(v => !String.IsNullOrWhiteSpace(v))));

            foreach (Match pair in PairReturnsRegex.Matches(clean))
            {
                // Everything before the pair becomes the qualifier, so "Base case: 22% / 2.8x"
                // yields IRR 22% and MOIC 2.8x, both qualified by "Base case".
                var label = clean.Substring(0, pair.Index).Trim(' ', ':', '-', '–', '—', '|');
                result.Add(CreateMention(slide, "IRR", pair.Groups["percent"].Value, label, context, "irr", sourceRef, sourceKey));
                result.Add(CreateMention(slide, "MOIC", pair.Groups["multiple"].Value, label, context, "moic", sourceRef, sourceKey));
            }

            var labels = FindLabels(clean);
            // Year-like numbers are dropped so that a label binds to the amount and not the
            // period. In "Revenue 2024: $120mm" the 2024 is excluded and Revenue takes $120mm.
            var values = ValueRegex.Matches(clean).Cast<Match>().Where(v => !LooksLikePeriodToken(clean, v)).ToList();
            // Keyed by value start index, so each value goes to at most one label; labels are
            // handled left to right, so the earlier label gets first choice.
            var usedValues = new HashSet<int>();
            foreach (var label in labels.OrderBy(l => l.Match.Index))
            {
                // Picks the value with the smallest character gap to the label, skipping used
                // values and any value whose span overlaps the label span.
                Match best = values
                    .Where(v => !usedValues.Contains(v.Index) && !Overlaps(v, label.Match))
                    .OrderBy(v => Distance(label.Match, v))
                    .FirstOrDefault();
                // Values more than 90 characters from the label count as unrelated; the label then
                // yields nothing and its nearest value stays free for later labels.
                if (best == null || Distance(label.Match, best) > 90) continue;

                // For example, "Base case EBITDA: $50mm" gives the qualifier "Base case".
                var qualifier = ExtractQualifier(clean, label.Match, best);
                // The matched label text is kept as the mention label, and the alias canonical
                // name is passed as the hint, so CanonicalMetric does not resolve it again.
                result.Add(CreateMention(slide, label.Match.Value, best.Value, qualifier, context, label.Alias.Canonical, sourceRef, sourceKey));
                usedValues.Add(best.Index);
            }

            var simple = SimplePairRegex.Match(clean);
            // Fallback runs only when no other pass produced a mention, the label has at most
            // eight words, and the label holds more than scenario or period words; "Base case
            // 2024: 15" is rejected.
            if (simple.Success && result.Count == 0 && WordCount(simple.Groups["label"].Value) <= 8 && !IsOnlyDimension(simple.Groups["label"].Value))
            {
                // Only the first number in the value part is used; the hint is empty, so the
                // metric comes from the aliases or the normalized label.
                Match value = ValueRegex.Match(simple.Groups["value"].Value);
                if (value.Success)
                    result.Add(CreateMention(slide, simple.Groups["label"].Value, value.Value, "", context, "", sourceRef, sourceKey));
            }

            return Deduplicate(result);
        }

        /// <summary>
        /// Each data cell that holds a value becomes the text "metric label: cell" and goes through
        /// ExtractText. References like "R3C2" (1-based) are appended to sourceRef, and "|r3c2" to
        /// a non-blank sourceKey. Rows whose joined text holds an IRR/MOIC pair are also run
        /// through ExtractText as a whole row.
        /// </summary>
        public static List<AiMetricMention> ExtractTable(
            int slide,
            List<List<string>> rows,
            string surroundingContext,
            string sourceRef,
            string sourceKey)
        {
            var result = new List<AiMetricMention>();
            if (rows == null || rows.Count == 0) return result;

            // The widest row decides whether column 0 is a label column; ragged and null rows are
            // allowed.
            int width = rows.Max(r => r == null ? 0 : r.Count);
            // Rows ["", "Base", "Upside"], ["", "2024", "2024"], ["Revenue", "100", "110"] give
            // two header rows, and the data cells get the qualifiers "Base 2024" and "Upside
            // 2024".
            int headerRows = HeaderRowCount(rows);
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex] ?? new List<string>();

                for (int col = 0; col < row.Count; col++)
                {
                    string cell = row[col] ?? "";
                    // Header cells are never read as values, even when they hold numbers such as
                    // years.
                    if (!ContainsValue(cell) || rowIndex < headerRows) continue;

                    // The first column holds the row label unless the table has a single column.
                    if (col == 0 && width > 1) continue;

                    // The row label is the first cell even in a one-column table, where that same
                    // cell is also the value cell.
                    string label = row.Count > 0 ? (row[0] ?? "") : "";
                    // The qualifier stacks this column's header cells from top to bottom, skipping
                    // header rows that are too short or blank there.
                    string qualifier = Collapse(String.Join(" ", rows.Take(headerRows)
                        .Where(header => header != null && col < header.Count)
                        .Select(header => header[col] ?? "")
                        .Where(v => !String.IsNullOrWhiteSpace(v))));
                    string metricLabel;
                    string dimensions;
                    // The row label names the metric when it matches an alias. Otherwise a
                    // metric-named column header takes its place and the row label becomes a
                    // dimension, as with header "EBITDA" and row "Europe". If neither matches, the
                    // row label is used as it is.
                    if (ContainsKnownMetric(label))
                    {
                        metricLabel = label;
                        dimensions = qualifier;
                    }
                    else if (ContainsKnownMetric(qualifier))
                    {
                        metricLabel = qualifier;
                        dimensions = label;
                    }
                    else
                    {
                        metricLabel = label;
                        dimensions = qualifier;
                    }
                    string tableRef = sourceRef + " R" + (rowIndex + 1) + "C" + (col + 1);
                    // The key stays blank when the caller gave none, instead of starting with a
                    // separator.
                    string tableKey = String.IsNullOrWhiteSpace(sourceKey) ? "" : sourceKey + "|r" + (rowIndex + 1) + "c" + (col + 1);
                    string context = Collapse(String.Join(" ", new[] { surroundingContext, label, qualifier }.Where(v => !String.IsNullOrWhiteSpace(v))));
                    // ExtractText sees "label: cell", so the label sits at the start and its own
                    // qualifier is usually empty, which lets the table dimensions fill in below.
                    var extracted = ExtractText(slide, metricLabel + ": " + cell, context, tableRef, tableKey);
                    // When ExtractText finds nothing, a mention is still made from a real row
                    // label and the first value in the cell; labels made only of scenario or
                    // period words are skipped.
                    if (extracted.Count == 0 && !String.IsNullOrWhiteSpace(metricLabel) && !IsOnlyDimension(metricLabel))
                        extracted.Add(CreateMention(slide, metricLabel, FirstValue(cell), dimensions, context, "", tableRef, tableKey));
                    else
                    {
                        // Table dimensions apply to mentions that found no qualifier of their own.
                        foreach (var mention in extracted)
                            if (String.IsNullOrWhiteSpace(mention.Qualifier)) ApplyDimensions(mention, dimensions, context);
                    }
                    result.AddRange(extracted);
                }

                string rowText = String.Join(" | ", row);
                // Pairs split across cells, such as "Base", "22%" and "2.8x", join here into "Base
                // | 22% | 2.8x", which parsing cell by cell cannot see. Only the plain surrounding
                // context is used, not a cell's context.
                if (rowIndex >= headerRows && PairReturnsRegex.IsMatch(rowText))
                    result.AddRange(ExtractText(slide, rowText, surroundingContext, sourceRef + " R" + (rowIndex + 1), String.IsNullOrWhiteSpace(sourceKey) ? "" : sourceKey + "|r" + (rowIndex + 1)));
            }
            return Deduplicate(result);
        }

        /// <summary>
        /// Returns how many leading rows are headers: the index of the first row after row 0 with a
        /// non-blank first cell and a value in a later cell, or 1 when no row qualifies. Row 0 is
        /// therefore always a header, and a one-row table yields nothing.
        /// </summary>
        private static int HeaderRowCount(List<List<string>> rows)
        {
            if (rows == null || rows.Count == 0) return 0;
            // The header ends at the first row after the first one that carries a label
            // and at least one value.
            for (int i = 1; i < rows.Count; i++)
            {
                var row = rows[i] ?? new List<string>();
                string first = row.Count > 0 ? (row[0] ?? "") : "";
                // Values are sought only after the first cell, so a numeric row label does not end
                // the header.
                bool hasValue = row.Skip(1).Any(ContainsValue);
                if (!String.IsNullOrWhiteSpace(first) && hasValue) return i;
            }
            return Math.Min(1, rows.Count);
        }

        /// <summary>
        /// Each point with a value becomes one mention through CreateMention. If the series name
        /// matches an alias it is the metric and the category is the qualifier; otherwise the chart
        /// title is the metric and series plus category qualify it, with the series name used when
        /// the title is blank. Categories and values may differ in length, missing entries read as
        /// blank, and points without a value are skipped.
        /// </summary>
        public static List<AiMetricMention> ExtractChartSeries(
            int slide,
            string chartTitle,
            string seriesName,
            IList<string> categories,
            IList<string> values,
            string sourceRef,
            string sourceKey)
        {
            var result = new List<AiMetricMention>();
            int count = Math.Max(categories == null ? 0 : categories.Count, values == null ? 0 : values.Count);
            for (int i = 0; i < count; i++)
            {
                var category = categories != null && i < categories.Count ? (categories[i] ?? "") : "";
                var value = values != null && i < values.Count ? (values[i] ?? "") : "";
                if (!ContainsValue(value)) continue;
                string metricLabel = ContainsKnownMetric(seriesName) ? seriesName : chartTitle;
                string qualifier = ContainsKnownMetric(seriesName) ? category : Collapse(seriesName + " " + category);
                if (String.IsNullOrWhiteSpace(metricLabel)) metricLabel = seriesName;

                string chartRef = sourceRef + " series '" + seriesName + "' point " + (i + 1);
                string chartKey = String.IsNullOrWhiteSpace(sourceKey) ? "" : sourceKey + "|series=" + NormalizeId(seriesName) + "|point=" + (i + 1);
                // Context is only the title, series and category; the reference is sourceRef
                // followed by, for example, series 'Sales' point 3, with 1-based points.
                var mention = CreateMention(slide, metricLabel, FirstValue(value), qualifier, Collapse(chartTitle + " " + seriesName + " " + category), "", chartRef, chartKey);
                // Points whose canonical metric comes out blank are dropped.
                if (!String.IsNullOrWhiteSpace(mention.CanonicalMetric))
                    result.Add(mention);
            }
            return Deduplicate(result);
        }

        /// <summary>
        /// Drops null mentions, non-positive slides and blank labels or values, then keeps the
        /// first mention for each key built from slide, source reference, canonical metric, period,
        /// scenario, scope, adjustment basis and value, compared case-insensitively. Label,
        /// qualifier, currency and unit are not part of the key, so two labels for the same metric
        /// and value at one source collapse to the first in input order.
        /// </summary>
        public static List<AiMetricMention> Deduplicate(IEnumerable<AiMetricMention> mentions)
        {
            return (mentions ?? Enumerable.Empty<AiMetricMention>())
                .Where(m => m != null && m.Slide > 0 && !String.IsNullOrWhiteSpace(m.Label) && !String.IsNullOrWhiteSpace(m.Value))
                .GroupBy(m => String.Join("|",
                    m.Slide.ToString(CultureInfo.InvariantCulture),
                    m.SourceRef ?? "",
                    m.CanonicalMetric ?? "",
                    m.Period ?? "",
                    m.Scenario ?? "",
                    m.Scope ?? "",
                    m.AdjustmentBasis ?? "",
                    m.Value ?? ""),
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Builds a mention in a fixed order: collapse the fields, resolve the canonical metric,
        /// normalize the value for that metric, infer the dimensions, then set the id. The value
        /// can only be normalized once the metric is known, because percent conversion and context
        /// scaling depend on it.
        /// </summary>
        public static AiMetricMention CreateMention(
            int slide,
            string label,
            string value,
            string qualifier,
            string surroundingContext,
            string canonicalHint,
            string sourceRef,
            string sourceKey)
        {
            var mention = new AiMetricMention
            {
                Slide = slide,
                Label = Collapse(label),
                Qualifier = Collapse(qualifier),
                Value = Collapse(value),
                SourceKind = SourceKind(sourceRef),
                SourceRef = sourceRef ?? "",
                SourceKey = sourceKey ?? ""
            };
            // Label and qualifier are placed before the surrounding context, so keywords in either
            // count when scenario, period or scale are inferred.
            var context = Collapse(String.Join(" ", new[] { mention.Label, mention.Qualifier, surroundingContext }.Where(v => !String.IsNullOrWhiteSpace(v))));
            mention.CanonicalMetric = CanonicalMetric(mention.Label, canonicalHint);
            mention.Value = NormalizeMetricValue(mention.Value, mention.CanonicalMetric);
            ApplyDimensions(mention, mention.Qualifier, context);
            SetMetricId(mention);
            return mention;
        }

        /// <summary>
        /// Fills only the dimensions that are still blank, using extra context, and never
        /// overwrites ones already set; scope, unit and value scale are left alone. The id is
        /// rebuilt because the filled dimensions are part of it.
        /// </summary>
        public static void AddContext(AiMetricMention mention, string context)
        {
            if (mention == null || String.IsNullOrWhiteSpace(context)) return;
            if (String.IsNullOrWhiteSpace(mention.Period))
                mention.Period = AiMetricInventory.ExtractPeriodHint(mention.Label, context);
            if (String.IsNullOrWhiteSpace(mention.Scenario))
                mention.Scenario = CanonicalScenario(context);
            if (String.IsNullOrWhiteSpace(mention.AdjustmentBasis))
                mention.AdjustmentBasis = AdjustmentBasis(mention.Label + " " + context, mention.CanonicalMetric);
            if (String.IsNullOrWhiteSpace(mention.Currency))
                mention.Currency = Currency(mention.Value + " " + context);
            SetMetricId(mention);
        }

        /// <summary>
        /// Recomputes scale, period, scenario, basis, scope, currency and unit, overwriting earlier
        /// values. The qualifier is tried before the wider context for period and scenario, and
        /// scope comes from the qualifier alone. Repeat calls do not stack scale suffixes, because
        /// a value that already ends in a unit is left unchanged.
        /// </summary>
        private static void ApplyDimensions(AiMetricMention mention, string qualifier, string context)
        {
            string dimensions = Collapse(qualifier + " " + context);
            // The scale suffix goes on first so Currency and Unit below can see it: "120" with "$
            // in millions" becomes "120mm" and is then an amount in USD.
            mention.Value = ApplyContextScale(mention.Value, dimensions, mention.CanonicalMetric);
            mention.Period = AiMetricInventory.ExtractPeriodHint(mention.Label, qualifier);
            if (String.IsNullOrWhiteSpace(mention.Period))
                mention.Period = AiMetricInventory.ExtractPeriodHint(mention.Label, context);
            // Qualifier wins over nearby context: a paired IRR/MOIC cell should not inherit
            // the scenario from the whole row after successfully identifying its own case.
            mention.Scenario = CanonicalScenario(qualifier);
            if (String.IsNullOrWhiteSpace(mention.Scenario))
                mention.Scenario = CanonicalScenario(context);
            mention.AdjustmentBasis = AdjustmentBasis(mention.Label + " " + dimensions, mention.CanonicalMetric);
            mention.Scope = ExtractScope(qualifier, mention.Label);
            mention.Currency = Currency(mention.Value + " " + dimensions);
            mention.Unit = Unit(mention.Value + " " + dimensions, mention.CanonicalMetric);
            SetMetricId(mention);
        }

        /// <summary>
        /// The id joins the non-blank dimensions with underscores in a fixed order (metric, period,
        /// scenario, scope, basis, currency, unit), so irr, base, net and percent join to
        /// irr_base_net_percent before normalization.
        /// </summary>
        private static void SetMetricId(AiMetricMention mention)
        {
            var dims = new[] { mention.CanonicalMetric, mention.Period, mention.Scenario, mention.Scope, mention.AdjustmentBasis, mention.Currency, mention.Unit }
                .Where(v => !String.IsNullOrWhiteSpace(v));
            mention.MetricId = NormalizeId(String.Join("_", dims));
        }

        /// <summary>
        /// IRR and EBITDA margin values that lack % or bp and parse as numbers are turned into
        /// percents; anything else is returned collapsed but otherwise unchanged.
        /// </summary>
        private static string NormalizeMetricValue(string value, string metric)
        {
            string clean = Collapse(value);
            if (metric == "irr" || metric == "ebitda margin")
            {
                double v; double dp;
                if (!clean.Contains("%") && clean.IndexOf("bp", StringComparison.OrdinalIgnoreCase) < 0 && AiMetricInventory.TryParseValue(clean, out v, out dp))
                {
                    // Preserve values that are already percentage points: 14.8 remains 14.8,
                    // while 0.148 (a decimal) becomes 14.8.
                    if (Math.Abs(v) <= 1.5) v *= 100.0;
                    // The 1.5 cutoff treats any magnitude up to 1.5 as a decimal, so 1.2 becomes
                    // 120% and 1.6 stays 1.6%; the format drops trailing zeros and anything past
                    // eight decimal places.
                    return v.ToString("0.########", CultureInfo.InvariantCulture) + "%";
                }
            }
            return clean;
        }

        /// <summary>
        /// Appends a scale suffix taken from context to bare amounts. Ratio and percent metrics,
        /// and values that already end in a unit, are returned as they are.
        /// </summary>
        private static string ApplyContextScale(string value, string context, string metric)
        {
            string clean = Collapse(value);
            if (String.IsNullOrWhiteSpace(clean) || metric == "irr" || metric == "ebitda margin" || metric == "moic" || metric == "ev ebitda" || metric == "leverage" ||
                Regex.IsMatch(clean, @"(?:%|x|bps?|basis\s+points|tn|trillion|bn|bil|billion|mm|mn|million|m|thousand|k)\s*$", RegexOptions.IgnoreCase))
                return clean;
            var scope = (context ?? "").ToLowerInvariant();
            // Millions are checked before billions and thousands, so a context that mentions both
            // millions and billions gives mm.
            if (Regex.IsMatch(scope, @"\b(?:in\s+)?(?:millions?|mm|mn)\b")) return clean + "mm";
            if (Regex.IsMatch(scope, @"\b(?:in\s+)?(?:billions?|bn|bil)\b")) return clean + "bn";
            if (Regex.IsMatch(scope, @"\b(?:in\s+)?(?:thousands?|000s|k)\b")) return clean + "k";
            return clean;
        }

        /// <summary>
        /// An explicit hint wins; otherwise the first alias that matches the label, in table order;
        /// otherwise the normalized label itself, so unknown labels still get a metric name.
        /// </summary>
        private static string CanonicalMetric(string label, string hint)
        {
            if (!String.IsNullOrWhiteSpace(hint)) return hint;
            foreach (var alias in Aliases)
                if (alias.Pattern.IsMatch(label ?? "")) return alias.Canonical;
            return AiMetricInventory.NormalizePart(label);
        }

        private static string CanonicalScenario(string text)
        {
            var hits = Regex.Matches(text ?? "", @"\b(?<scenario>sponsor|management|base|downside|upside|bear|bull)(?:\s+case)?\b", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(m => m.Groups["scenario"].Value.ToLowerInvariant()).Distinct().ToList();
            // "Base case" and "base" both count as base, but "Base and upside" has two distinct
            // hits and returns blank, as does text with no hit.
            return hits.Count == 1 ? hits[0] : "";
        }

        /// <summary>
        /// Builds a space-separated basis from the normalized text. Reported and adjusted exclude
        /// each other, and "unadjusted" is checked first because it contains "adjusted"; EBITDA and
        /// EBITDA margin default to reported when neither word appears. Net/gross apply to IRR,
        /// MOIC and revenue, entry/exit apply to EV/EBITDA, and levered/unlevered apply to any
        /// metric, with "unlevered" tested first for the same reason.
        /// </summary>
        private static string AdjustmentBasis(string text, string canonicalMetric)
        {
            string t = AiMetricInventory.NormalizePart(text);
            var hits = new List<string>();
            if (t.Contains("unadjusted") || t.Contains("reported")) hits.Add("reported");
            else if (t.Contains("adjusted") || Regex.IsMatch(t, @"\badj\b")) hits.Add("adjusted");
            else if (canonicalMetric == "ebitda" || canonicalMetric == "ebitda margin") hits.Add("reported");
            if ((canonicalMetric == "irr" || canonicalMetric == "moic") && Regex.IsMatch(t, @"\bnet\b")) hits.Add("net");
            if ((canonicalMetric == "irr" || canonicalMetric == "moic") && Regex.IsMatch(t, @"\bgross\b")) hits.Add("gross");
            if (t.Contains("unlevered")) hits.Add("unlevered"); else if (t.Contains("levered")) hits.Add("levered");
            if (canonicalMetric == "revenue" && Regex.IsMatch(t, @"\bnet\b")) hits.Add("net");
            if (canonicalMetric == "revenue" && Regex.IsMatch(t, @"\bgross\b")) hits.Add("gross");
            if (canonicalMetric == "ev ebitda" && Regex.IsMatch(t, @"\bentry\b")) hits.Add("entry");
            if (canonicalMetric == "ev ebitda" && Regex.IsMatch(t, @"\bexit\b")) hits.Add("exit");
            return String.Join(" ", hits.Distinct());
        }

        /// <summary>
        /// Scope is what remains of the qualifier after removing scenario words, period tokens,
        /// basis words and every word of the label, lowercased; qualifier "Base case Europe" with
        /// label "Revenue" leaves "europe".
        /// </summary>
        private static string ExtractScope(string qualifier, string label)
        {
            string t = AiMetricInventory.NormalizePart(qualifier);
            if (t.Length == 0) return "";
            t = ScenarioRegex.Replace(t, " ");
            t = Regex.Replace(t, @"\b(?:case|scenario|fy|cy|ltm|ntm|ytd|q[1-4]|h[12]|19\d{2}|20\d{2}|adjusted|adj|net|gross|entry|exit)\b", " ", RegexOptions.IgnoreCase);
            string normalizedLabel = AiMetricInventory.NormalizePart(label);
            foreach (string word in normalizedLabel.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                t = Regex.Replace(t, @"\b" + Regex.Escape(word) + @"\b", " ", RegexOptions.IgnoreCase);
            return Collapse(t).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the first currency found, in fixed order, by symbol or code; ¥ cannot tell yen
        /// from yuan, so it maps to the combined JPY/CNY.
        /// </summary>
        private static string Currency(string text)
        {
            string t = (text ?? "").ToLowerInvariant();
            if (t.Contains("$") || Regex.IsMatch(t, @"\busd\b")) return "USD";
            if (t.Contains("€") || Regex.IsMatch(t, @"\beur\b")) return "EUR";
            if (t.Contains("£") || Regex.IsMatch(t, @"\bgbp\b")) return "GBP";
            if (t.Contains("¥") || Regex.IsMatch(t, @"\b(?:jpy|cny)\b")) return "JPY/CNY";
            return "";
        }

        /// <summary>
        /// Percent if % or bp appears anywhere; multiple for a trailing x or a ratio metric; amount
        /// for amount metrics, currency symbols or a trailing scale word; otherwise number. Callers
        /// pass the value followed by its dimensions, and every check reads that whole string.
        /// </summary>
        private static string Unit(string value, string metric)
        {
            string t = (value ?? "").ToLowerInvariant();
            if (t.Contains("%") || t.Contains("bp")) return "percent";
            if (Regex.IsMatch(t, @"x\s*$") || metric == "moic" || metric == "ev ebitda" || metric == "leverage") return "multiple";
            if (IsAmountMetric(metric) || t.IndexOfAny(new[] { '$', '€', '£', '¥' }) >= 0 || Regex.IsMatch(t, @"\b(?:tn|bn|bil|mm|mn|million|billion|m|k)\s*$")) return "amount";
            return "number";
        }

        /// <summary>
        /// Metrics that are money amounts, so their unit is amount even without a currency sign or
        /// scale.
        /// </summary>
        private static bool IsAmountMetric(string metric)
        {
            return metric == "revenue" || metric == "ebitda" || metric == "enterprise value" || metric == "equity value" ||
                metric == "purchase price" || metric == "equity need" || metric == "sponsor equity" || metric == "fund equity" ||
                metric == "rollover equity" || metric == "co-invest equity" || metric == "gp commitment" || metric == "lp commitment" ||
                metric == "total sources" || metric == "total uses";
        }

        /// <summary>
        /// Collects every alias match and drops any hit that lies inside a strictly longer hit; two
        /// hits with identical span and length both survive. "EV/EBITDA" keeps the ev ebitda hit
        /// and drops the inner ebitda one.
        /// </summary>
        private static List<LabelHit> FindLabels(string text)
        {
            var all = new List<LabelHit>();
            foreach (var alias in Aliases)
            {
                foreach (Match m in alias.Pattern.Matches(text ?? ""))
                    all.Add(new LabelHit { Alias = alias, Match = m });
            }

            // For the same span, keep only the longest match (for example adjusted EBITDA
            // should not also create a separate EBITDA mention). Distinct shorter metrics
            // elsewhere remain intact for mixed rows.
            return all
                .Where(candidate => !all.Any(other =>
                    !ReferenceEquals(candidate, other) &&
                    other.Match.Index <= candidate.Match.Index &&
                    other.Match.Index + other.Match.Length >= candidate.Match.Index + candidate.Match.Length &&
                    other.Match.Length > candidate.Match.Length))
                .OrderBy(h => h.Match.Index)
                .ToList();
        }

        private static string ExtractQualifier(string text, Match label, Match value)
        {
            int start = Math.Min(label.Index, value.Index);
            // Separators are trimmed so "EBITDA - Europe" style joins do not leak into the
            // qualifier.
            string before = text.Substring(0, start).Trim(' ', ':', '-', '–', '—', '|', ',');
            // Long preambles are narrative rather than a qualifier.
            if (before.Length > 80) return "";
            return before;
        }

        /// <summary>
        /// Character gap between two spans, 0 when they touch or overlap; a label at 0 with length
        /// 6 and a value at 8 gives 2.
        /// </summary>
        private static int Distance(Match a, Match b)
        {
            if (a.Index + a.Length <= b.Index) return b.Index - (a.Index + a.Length);
            if (b.Index + b.Length <= a.Index) return a.Index - (b.Index + b.Length);
            return 0;
        }

        private static bool Overlaps(Match a, Match b)
        {
            // Spans are half-open, so spans that only touch do not overlap.
            return a.Index < b.Index + b.Length && b.Index < a.Index + a.Length;
        }

        private static string FirstValue(string text)
        {
            var m = ValueRegex.Match(text ?? "");
            // Returns the raw text when no value token matches.
            return m.Success ? m.Value : (text ?? "");
        }

        /// <summary>
        /// A number whose digits alone form a 19xx or 20xx year counts as a period when FY or CY
        /// sits in the three characters before it, when E or A follows it, or when the whole text
        /// holds more than one value. A lone year-like number with nothing else stays a value.
        /// </summary>
        private static bool LooksLikePeriodToken(string text, Match value)
        {
            string token = Regex.Replace(value.Value ?? "", @"[^0-9]", "");
            if (token.Length != 4 || (!token.StartsWith("19") && !token.StartsWith("20"))) return false;
            // Bounds clamp at the start and end of the text, so a token at either edge reads fewer
            // neighbouring characters.
            string before = text.Substring(Math.Max(0, value.Index - 3), Math.Min(3, value.Index));
            string after = text.Substring(value.Index + value.Length, Math.Min(2, text.Length - value.Index - value.Length));
            return before.IndexOf("FY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                before.IndexOf("CY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                after.StartsWith("E", StringComparison.OrdinalIgnoreCase) ||
                after.StartsWith("A", StringComparison.OrdinalIgnoreCase) ||
                ValueRegex.Matches(text).Count > 1;
        }

        /// <summary>
        /// True when the normalized label is empty or holds only scenario words and period tokens
        /// such as case, FY, LTM, Q3 or a year; such labels cannot name a metric.
        /// </summary>
        private static bool IsOnlyDimension(string label)
        {
            string t = AiMetricInventory.NormalizePart(label);
            if (t.Length == 0) return true;
            t = ScenarioRegex.Replace(t, " ");
            t = Regex.Replace(t, @"\b(?:case|scenario|fy|cy|ltm|ntm|ytd|q[1-4]|h[12]|19\d{2}|20\d{2})\b", " ", RegexOptions.IgnoreCase);
            return Collapse(t).Length == 0;
        }

        private static int WordCount(string text)
        {
            // Counts runs of word characters, so "EV / EBITDA (x)" counts 3.
            return Regex.Matches(text ?? "", @"\b[\w]+\b").Count;
        }

        /// <summary>
        /// The kind comes from the reference prefix, ignoring case; the extractors only append to
        /// sourceRef, so the kind depends on what the caller passes in.
        /// </summary>
        private static string SourceKind(string sourceRef)
        {
            var lower = (sourceRef ?? "").ToLowerInvariant();
            if (lower.StartsWith("table")) return "table";
            if (lower.StartsWith("chart")) return "chart";
            return "text";
        }

        private static string NormalizeId(string value)
        {
            // Spaces become underscores and underscores at either end are trimmed; used for metric
            // ids and series keys.
            return AiMetricInventory.NormalizePart(value).Replace(' ', '_').Trim('_');
        }

        private static string Collapse(string text)
        {
            // Null becomes empty, every whitespace run becomes one space, and both ends are
            // trimmed.
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }
    }
}
