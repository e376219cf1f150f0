using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Local (offline, deterministic) metric extraction and reconciliation.
    ///
    /// The AI pass emits <see cref="AiMetricMention"/> rows (every headline metric on every scanned slide). This layer turns
    /// those into <see cref="AiMetricConflict"/> findings without an AI call. It
    ///   1. <b>normalizes</b> metric names and qualifiers into a stable comparison key
    ///      (lower-case, parentheticals/punctuation/period markers collapsed),
    ///   2. <b>parses</b> each value into a numeric form (currency symbol / magnitude suffix / % / bps),
    ///   3. <b>buckets</b> mentions by key, and
    ///   4. <b>reports</b> metrics whose values on different slides disagree beyond their written precision.
    /// The model supplies the semantics once during extraction (label, scenario, period, scope, basis, unit). The
    /// reconciliation is then deterministic and free to re-run on edits.
    /// </summary>
    public static class AiMetricInventory
    {
        /// <summary>Cap on reported conflicts per pass. Beyond a handful, the list stops being actionable.</summary>
        public const int MaxConflicts = 40;

        /// <summary>
        /// Split text into every balanced <c>{ ... }</c> object, scanning the whole string. Ignores braces that
        /// appear inside JSON strings. This lets the inventory pass survive two real-world failure modes of the deck-scan
        /// response: several per-slide objects concatenated with no array wrapper, and an object truncated by the output
        /// limit where the next slide's object then opens and closes. Nested objects are returned too, in the order they close.
        /// </summary>
        public static List<string> SplitBalancedObjects(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            var stack = new Stack<int>();
            bool inString = false, escape = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // While inside a JSON string, braces are ignored. The escape flag makes an escaped
                // quote (\") stay inside the string instead of ending it.
                if (inString)
                {
                    if (escape) { escape = false; continue; }
                    if (c == '\\') { escape = true; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == '{') stack.Push(i);
                else if (c == '}' && stack.Count > 0)
                {
                    int start = stack.Pop();
                    // The inner object closes first, so it is added before its enclosing object.
                    result.Add(text.Substring(start, i - start + 1));
                }
            }
            return result;
        }

        /// <summary>Sentinel for a declared scenario that contradicts the one named in the label, qualifier or scope.</summary>
        private const string InvalidScenario = "\u0001invalid\u0001";

        /// <summary>
        /// Normalize a metric name or qualifier for comparison: lowercase, strip parentheticals,
        /// period markers &amp; punctuation, collapse whitespace.
        /// </summary>
        public static string NormalizePart(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string s = text.ToLowerInvariant();
            s = ParentheticalRegex.Replace(s, " ");
            s = PeriodMarkerRegex.Replace(s, " ");
            s = NonKeyCharRegex.Replace(s, " ");
            s = WhitespaceRegex.Replace(s, " ");
            return s.Trim();
        }

        /// <summary>
        /// Fold synonymous metric names to one canonical token (so a 'Revenue' on one slide and a 'Total revenue' on another
        /// compare together) and keep genuinely different metrics apart (so 'EBITDA margin' is not 'EBITDA'). Returns the
        /// normalized text unchanged when no synonym family matches.
        /// </summary>
        public static string CanonicalizeMetricLabel(string text)
        {
            string norm = NormalizePart(text);
            if (norm.Length == 0) return norm;
            // The order of these checks matters. "adjusted ebitda margin" must be tested before
            // the plain "ebitda margin" rule, or adjusted margins would fold into unadjusted ones.
            if (norm == "moic" || norm.Contains("multiple of invested capital")) return "moic";
            if (norm == "ev ebitda" || norm.Contains("enterprise value to ebitda") || norm.Contains("enterprise value ebitda")) return "ev ebitda";
            if (norm.Contains("adjusted ebitda margin") || norm.Contains("adj ebitda margin")) return "adjusted ebitda margin";
            // The '%' check runs on the raw text, because punctuation has been stripped from the normalized text.
            if (norm.Contains("ebitda margin") || ((text ?? "").IndexOf("EBITDA", StringComparison.OrdinalIgnoreCase) >= 0 && (text ?? "").Contains("%"))) return "ebitda margin";
            // Only exact matches fold into "revenue". A label such as "recurring revenue" keeps
            // its own name and stays in a separate bucket.
            if (norm == "total revenue" || norm == "net revenue") return "revenue";
            return norm;
        }

        /// <summary>Build the comparison bucket key from a metric's name and qualifier (scenario/scope).</summary>
        public static string BuildKey(string label, string qualifier) =>
            NormalizePart(qualifier) + "|" + NormalizePart(label) + "|" + ExtractPeriodHint(label, qualifier);

        public static string ExtractPeriodHint(string label, string qualifier)
        {
            // Normalize FY21A / FY 2021 / 2021A / Q1 2024 / LTM / NTM into one shape,
            // so the same period expressed two ways still buckets together.
            var candidates = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string source in new[] { label, qualifier })
            {
                if (string.IsNullOrWhiteSpace(source)) continue;
                foreach (Match match in PeriodMarkerRegex.Matches(source))
                {
                    string token = null;
                    if (match.Groups["fy"].Success) token = ExpandYear(match.Groups["fydigits"].Value);
                    else if (match.Groups["yr"].Success) token = ExpandYear(match.Groups["yrdigits"].Value);
                    else if (match.Groups["kw"].Success) token = match.Groups["kw"].Value.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(token)) candidates.Add(token);
                }
            }
            // The candidates form an ordinal sorted set, so "LTM 2024" and "2024 LTM" produce the
            // same hint "2024,ltm". Repeated markers collapse to one entry.
            return string.Join(",", candidates);
        }

        private static string ExpandYear(string digits)
        {
            if (string.IsNullOrEmpty(digits)) return null;
            // A two-digit year is read as 20xx, so "FY21" and "2021" produce the same token
            // "2021". A three-digit year gets a leading "2".
            if (digits.Length == 2) return "20" + digits;
            if (digits.Length == 4) return digits;
            if (digits.Length == 3) return "2" + digits;
            return digits;
        }

        /// <summary>
        /// Parse a metric value into a comparable double, stripping currency
        /// symbols, thousands separators, trailing magnitude suffixes (K/MM/B/T),
        /// and a trailing percent sign. Returns false on anything not numeric.
        /// Also reports the rounding tolerance derived from the written precision.
        /// </summary>
        public static bool TryParseValue(string raw, out double value, out double tolerance)
        {
            value = 0;
            tolerance = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            string s = raw.Trim().ToLowerInvariant();
            // Basis-point quotes are detected before the unit text is stripped.
            bool bpsQuote = s.EndsWith("bps", StringComparison.Ordinal) || s.EndsWith("bp", StringComparison.Ordinal)
                         || s.EndsWith("basis points", StringComparison.Ordinal);
            bool negative = false;
            // Accounting-style parentheses mark a negative value: "(12.5)" parses as -12.5 with
            // the same tolerance as 12.5.
            if (s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal))
            {
                negative = true;
                s = s.Substring(1, s.Length - 2).Trim();
            }
            // Every "bp" is removed anywhere in the string, not only at the end. After this
            // removal only digits, '.', '-', spaces, a trailing 'x' and a magnitude word are
            // expected to remain.
            s = s.Replace("$", "").Replace("€", "").Replace("£", "").Replace("¥", "").Replace("usd", "").Replace("eur", "").Replace("gbp", "")
                 .Replace("basis points", "").Replace("bps", "").Replace("bp", "")
                 .Replace("%", "").Replace(",", "").Replace("~", "").Replace("+", "").Trim();
            // A multiple such as "8.5x" drops its 'x' here, so it compares as the plain number
            // 8.5.
            if (s.EndsWith("x", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1).Trim();

            double multiplier = 1.0;
            // Suffixes are tried in array order and only the first match is stripped, so "250mm"
            // takes "mm" (1e6) rather than "m". The length check keeps a bare "m" or "k" from
            // being eaten whole and then parsed as empty.
            foreach (var suffix in MagnitudeSuffixes)
            {
                if (s.EndsWith(suffix.Key, StringComparison.Ordinal) && s.Length > suffix.Key.Length)
                {
                    multiplier = suffix.Value;
                    s = s.Substring(0, s.Length - suffix.Key.Length).Trim();
                    break;
                }
            }
            s = s.Replace(" ", "");
            if (s.Length == 0) return false;
            foreach (char c in s)
            {
                // This character check rejects exponent forms like "1e5" that NumberStyles.Float
                // would otherwise accept. It also rejects any leftover letters, such as an unknown
                // currency code.
                if (!char.IsDigit(c) && c != '.' && c != '-') return false;
            }
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return false;

            int dot = s.IndexOf('.');
            int decimals = dot >= 0 ? s.Length - dot - 1 : 0;
            value = parsed * multiplier * (negative ? -1.0 : 1.0);
            // The tolerance is one unit of the last written digit, scaled by the magnitude. For
            // example "$1.2B" gives decimals 1, so the tolerance is 0.1 × 1e9 = 1e8, and "$1.25B"
            // then agrees with it. "1200" gives a tolerance of 1.
            tolerance = Math.Pow(10, -decimals) * multiplier;
            if (bpsQuote)
            {
                // Basis points are converted to percent units, so 250 bps and 2.5% compare as the same value.
                value /= 100.0;
                tolerance /= 100.0;
            }
            return true;
        }

        /// <summary>
        /// Find cross-slide conflicts among mentions, strictest first: the same (scenario, qualifier, metric, period) bucket
        /// stated with <b>different values</b> on two or more slides, then the same metric id and scenario across differently
        /// worded labels, then compatible buckets whose labels and qualifiers contain one another. See <see cref="Scan"/>.
        /// </summary>
        public static List<AiMetricConflict> FindConflicts(IEnumerable<AiMetricMention> mentions, int maxConflicts)
            => Scan(mentions, maxConflicts).Conflicts;

        /// <summary>
        /// Deterministic reconciliation of the Step-2 metric-semantics pass. Confirmed conflicts are two distinct slides
        /// explicitly asserting incompatible values in the same comparability group, or the same source_key on multiple slides.
        /// Possible conflicts require a label match plus at least one missing comparability dimension; explicit differences
        /// repel.
        /// </summary>
        public static AiMetricReconciliation ReconcileLocal(IEnumerable<AiMetricMention> mentions)
        {
            var result = new AiMetricReconciliation();
            // A mention needs a positive slide number, a label and a value to count as scanned.
            // Mentions that then fail value parsing are counted here but are never compared.
            var all = (mentions ?? Enumerable.Empty<AiMetricMention>()).Where(m => m != null && m.Slide > 0 && !string.IsNullOrWhiteSpace(m.Label) && !string.IsNullOrWhiteSpace(m.Value)).ToList();
            result.MentionsScanned = all.Count;

            var parsed = new List<ParsedMention>();
            foreach (AiMetricMention mention in all)
            {
                if (!TryParseValue(mention.Value, out double value, out double tolerance)) continue;
                string norm = !string.IsNullOrWhiteSpace(mention.CanonicalMetric) ? CanonicalizeMetricLabel(mention.CanonicalMetric) : CanonicalizeMetricLabel(mention.Label);
                if (string.IsNullOrWhiteSpace(norm)) continue;
                parsed.Add(new ParsedMention
                {
                    Mention = mention,
                    Value = value, Tolerance = tolerance,
                    NormLabel = norm,
                    Period = NormalizePeriod(mention.Period),
                    Scenario = NormalizePart(mention.Scenario),
                    Scope = NormalizePart(mention.Scope),
                    Basis = NormalizePart(mention.AdjustmentBasis),
                    Currency = NormalizePart(mention.Currency),
                    Unit = NormalizePart(mention.Unit),
                    SourceKey = NormalizeSourceKey(mention.SourceKey),
                    Key = string.Join("|", norm, NormalizePeriod(mention.Period), NormalizePart(mention.Scenario), NormalizePart(mention.Scope), NormalizePart(mention.AdjustmentBasis), NormalizePart(mention.Currency), NormalizePart(mention.Unit))
                });
            }

            var confirmed = new List<AiMetricConflict>();
            var possible = new List<AiMetricConflict>();
            var groupSignatures = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bucket in parsed.GroupBy(p => p.Key, StringComparer.Ordinal).Where(g => g.Select(p => p.Mention.Slide).Distinct().Count() > 1).ToList())
            {
                groupSignatures.Add(GroupSignature(bucket));
                // Every mention in a bucket shares the key, and the key contains the label and
                // period. So checking the first mention stands for the whole bucket.
                bool chipDrilldown = RequiredContextMissing(bucket.First());
                // A bucket missing the context its metric needs (a scenario for IRR or MOIC, a
                // period for revenue or EBITDA) is demoted to the possible list rather than
                // confirmed.
                var conflict = BuildLocalConflict(bucket.ToList(), bucket.Key, chipDrilldown ? AiMetricConflictDisposition.MissingContext : AiMetricConflictDisposition.Confirmed);
                if (conflict != null)
                {
                    if (chipDrilldown) possible.Add(conflict);
                    else confirmed.Add(conflict);
                }
            }
            // Same-source different-slide contradictions are high-confidence even if label wording differs across slides.
            foreach (var bucket in parsed.Where(p => p.SourceKey.Length > 0).GroupBy(p => p.SourceKey, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(p => p.Mention.Slide).Distinct().Count() > 1))
            {
                groupSignatures.Add(GroupSignature(bucket));
                var source = BuildLocalConflict(bucket.ToList(), "source|" + bucket.Key, AiMetricConflictDisposition.Confirmed);
                if (source != null) confirmed.Add(source);
            }

            result.Confirmed = DeduplicateConflicts(confirmed);
            for (int i = 0; i < parsed.Count; i++)
            {
                for (int j = i + 1; j < parsed.Count; j++)
                {
                    var a = parsed[i]; var b = parsed[j];
                    // The pairwise pass only considers mentions on different slides that have the
                    // same label but different full keys. Pairs already sharing a key were handled
                    // by the bucket pass above.
                    if (a.Mention.Slide == b.Mention.Slide || a.Key == b.Key || !string.Equals(a.NormLabel, b.NormLabel, StringComparison.Ordinal)) continue;
                    // A pair qualifies only when no dimension explicitly differs, at least one
                    // dimension is blank on exactly one side, and the values disagree beyond
                    // tolerance.
                    if (!PossibleDimensions(a, b) || Agrees(a, b) || !HasMissingDimension(a, b)) continue;
                    var conflict = BuildLocalConflict(new List<ParsedMention> { a, b }, "possible|" + a.NormLabel + "|" + a.Mention.Slide + "|" + b.Mention.Slide, AiMetricConflictDisposition.Possible);
                    if (conflict != null) { possible.Add(conflict); groupSignatures.Add(GroupSignature(new[] { a, b })); }
                }
            }
            // A possible conflict is dropped when a confirmed conflict covers exactly the same
            // mentions, so one disagreement is never shown twice.
            result.Possible = DeduplicateConflicts(possible).Where(p => !result.Confirmed.Any(c => SameMentionSet(c, p))).ToList();
            // This counts distinct mention sets, not conflicts. A group is counted even if its
            // values all agreed and no conflict came out of it.
            result.ComparableGroups = groupSignatures.Count;
            return result;
        }

        private static string GroupSignature(IEnumerable<ParsedMention> mentions) =>
            string.Join(";", mentions.OrderBy(m => m.Mention.Slide).ThenBy(m => m.Mention.SourceRef).Select(m =>
                string.Join("|", m.Mention.Slide.ToString(CultureInfo.InvariantCulture), m.Mention.SourceRef ?? "", m.NormLabel, m.Period, m.Scenario, m.Scope, m.Basis)));

        private static bool RequiredContextMissing(ParsedMention mention)
        {
            if (mention == null) return true;
            if ((mention.NormLabel == "irr" || mention.NormLabel == "moic" || mention.NormLabel == "equity need") && mention.Scenario.Length == 0) return true;
            if ((mention.NormLabel == "revenue" || mention.NormLabel == "ebitda" || mention.NormLabel == "ebitda margin") && mention.Period.Length == 0) return true;
            if (mention.NormLabel == "ev ebitda" && mention.Period.Length == 0 && mention.Basis.Length == 0) return true;
            return false;
        }

        private static AiMetricConflict BuildLocalConflict(List<ParsedMention> bucket, string key, AiMetricConflictDisposition disposition)
        {
            if (bucket == null || bucket.Count < 2 || bucket.Select(p => p.Mention.Slide).Distinct().Count() < 2) return null;
            var clusters = BuildClusters(bucket);
            if (clusters.Count < 2 || !SpansSlides(clusters)) return null;
            // Each cluster is represented by its mention on the lowest slide number. The
            // representatives are then ordered by slide.
            var representatives = clusters.Select(c => c.OrderBy(p => p.Mention.Slide).First().Mention).OrderBy(m => m.Slide).ToList();
            return new AiMetricConflict
            {
                CandidateId = StableCandidateId(key, representatives),
                Key = key,
                Label = SharedText(representatives.Select(m => m.Label)),
                Qualifier = SharedText(representatives.Select(m => m.Qualifier)),
                Mentions = representatives,
                Disposition = disposition
            };
        }

        private static bool PossibleDimensions(ParsedMention left, ParsedMention right) =>
            CompatibleWhenMissing(left.Period, right.Period) && CompatibleWhenMissing(left.Scenario, right.Scenario)
            && CompatibleWhenMissing(left.Scope, right.Scope) && CompatibleWhenMissing(left.Basis, right.Basis)
            && CompatibleWhenMissing(left.Currency, right.Currency) && CompatibleWhenMissing(left.Unit, right.Unit);

        private static bool CompatibleWhenMissing(string left, string right) =>
            left.Length == 0 || right.Length == 0 || string.Equals(left, right, StringComparison.Ordinal);

        private static bool HasMissingDimension(ParsedMention left, ParsedMention right) =>
            MissingOnOneSide(left.Period, right.Period) || MissingOnOneSide(left.Scenario, right.Scenario)
            || MissingOnOneSide(left.Scope, right.Scope) || MissingOnOneSide(left.Basis, right.Basis)
            || MissingOnOneSide(left.Currency, right.Currency) || MissingOnOneSide(left.Unit, right.Unit);

        private static bool MissingOnOneSide(string left, string right) =>
            (left.Length == 0) != (right.Length == 0);

        private static List<AiMetricConflict> DeduplicateConflicts(IEnumerable<AiMetricConflict> conflicts) =>
            (conflicts ?? Enumerable.Empty<AiMetricConflict>())
                .GroupBy(ConflictSignature, StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderBy(c => c.Slides.FirstOrDefault())
                .ToList();

        private static string ConflictSignature(AiMetricConflict conflict) =>
            string.Join(";", (conflict.Mentions ?? new List<AiMetricMention>()).OrderBy(m => m.Slide).Select(m =>
                string.Join("=", m.Slide.ToString(CultureInfo.InvariantCulture), NormalizePart(m.CanonicalMetric), NormalizePart(m.Scenario), NormalizePart(m.Period), m.Value ?? "")));

        private static bool SameMentionSet(AiMetricConflict left, AiMetricConflict right) =>
            string.Equals(ConflictSignature(left), ConflictSignature(right), StringComparison.Ordinal);

        private static string NormalizeSourceKey(string value) => (value ?? "").Trim().ToLowerInvariant();

        private static string NormalizePeriod(string value)
        {
            string hint = ExtractPeriodHint(value, "");
            return string.IsNullOrWhiteSpace(hint) ? (value ?? "").Trim().ToLowerInvariant() : hint;
        }

        public static AiConflictScan Scan(IEnumerable<AiMetricMention> mentions, int maxConflicts)
        {
            var result = new AiConflictScan();
            if (mentions == null) return result;

            var parsed = new List<ParsedMention>();
            foreach (AiMetricMention mention in mentions)
            {
                if (mention == null || string.IsNullOrWhiteSpace(mention.Label) || mention.Slide <= 0) continue;
                if (!TryParseValue(mention.Value, out double value, out double tolerance)) continue;
                string norm = !string.IsNullOrWhiteSpace(mention.CanonicalMetric) ? CanonicalizeMetricLabel(mention.CanonicalMetric) : CanonicalizeMetricLabel(mention.Label);
                string scenario = ResolveScenario(mention);
                // When the declared scenario contradicts the scenario named in the text, the
                // mention is left out of every tier, not just demoted.
                if (scenario == InvalidScenario) continue;
                string qual = NormalizePart(string.Join(" ", new[] { mention.Qualifier, mention.Scope, mention.AdjustmentBasis }
                    .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase)));
                // A structured period (model-set) is the match signal when present,
                // ahead of inference from the label and qualifier text.
                string period = !string.IsNullOrWhiteSpace(mention.Period) ? ExtractPeriodHint(mention.Period, "")
                              : ExtractPeriodHint(mention.Label, mention.Qualifier);
                // A mention whose key parts are all blank has nothing to bucket on, so it is
                // skipped.
                if ((norm + qual + period).Trim().Length == 0) continue;
                parsed.Add(new ParsedMention
                {
                    Mention = mention, Value = value, Tolerance = tolerance,
                    NormLabel = norm, NormQualifier = qual, Scenario = scenario, Period = period,
                    Key = scenario + "|" + qual + "|" + norm + "|" + period
                });
            }

            var ranked = new List<RankedConflict>();

            var buckets = new Dictionary<string, List<ParsedMention>>(StringComparer.Ordinal);
            foreach (var p in parsed)
            {
                List<ParsedMention> bucket;
                if (!buckets.TryGetValue(p.Key, out bucket)) { bucket = new List<ParsedMention>(); buckets[p.Key] = bucket; }
                bucket.Add(p);
            }

            // Tier 0: same scenario + qualifier + period, same label, different value.
            foreach (var entry in buckets)
                TryAddConflict(ranked, entry.Value, entry.Key, tier: 0);

            // Tier 1: same model metric_id + scenario across different normalized labels/qualifiers.
            var idBuckets = new Dictionary<string, List<ParsedMention>>(StringComparer.Ordinal);
            foreach (var p in parsed)
            {
                string metricId = NormalizeMetricId(!string.IsNullOrWhiteSpace(p.Mention.MetricId) ? p.Mention.MetricId : p.Mention.CanonicalMetric);
                if (metricId.Length == 0) continue;
                string idKey = metricId + "|" + p.Scenario;
                List<ParsedMention> bucket;
                if (!idBuckets.TryGetValue(idKey, out bucket)) { bucket = new List<ParsedMention>(); idBuckets[idKey] = bucket; }
                bucket.Add(p);
            }
            foreach (var entry in idBuckets)
                TryAddConflict(ranked, entry.Value, entry.Key, tier: 1);

            var buckets2 = buckets.Values.ToList();
            for (int i = 0; i < buckets2.Count; i++)
            {
                for (int j = i + 1; j < buckets2.Count; j++)
                {
                    // This is a quadratic scan over buckets. Each bucket is represented by its
                    // first mention, which shares the key, period and scenario with all the
                    // others.
                    if (!AreCompatible(buckets2[i][0], buckets2[j][0])) continue;
                    var combined = new List<ParsedMention>(buckets2[i]);
                    combined.AddRange(buckets2[j]);
                    TryAddConflict(ranked, combined, buckets2[i][0].Key + " ~ " + buckets2[j][0].Key, tier: 2);
                }
            }

            // When tiers produce the same mention set, the duplicates collapse to the lowest tier.
            // The final ordering is by tier, then by the larger mention count, then by the
            // earliest slide.
            var ordered = ranked
                .GroupBy(r => r.Signature, StringComparer.Ordinal)
                .Select(g => g.OrderBy(r => r.Tier).First())
                .OrderBy(r => r.Tier)
                .ThenByDescending(r => r.Conflict.Mentions.Count)
                .ThenBy(r => r.Conflict.Slides.Count > 0 ? r.Conflict.Slides[0] : int.MaxValue)
                .ToList();
            result.TotalFound = ordered.Count;
            // Math.Max makes a maxConflicts of zero or below still return one conflict. TotalFound
            // keeps the count before this cap.
            result.Conflicts = ordered.Take(Math.Max(1, maxConflicts)).Select(r => r.Conflict).ToList();
            return result;
        }

        private static void TryAddConflict(List<RankedConflict> found, List<ParsedMention> bucket, string key, int tier)
        {
            if (bucket.Count < 2) return;
            if (bucket.Select(p => p.Mention.Slide).Distinct().Count() < 2) return; // same-slide repeats aren't cross-slide conflicts

            var clusters = BuildClusters(bucket);
            if (clusters.Count < 2 || !SpansSlides(clusters)) return; // values all agree somewhere, or live on one slide only

            var representatives = clusters.Select(c => c.OrderBy(p => p.Mention.Slide).First().Mention).OrderBy(m => m.Slide).ToList();
            var conflict = new AiMetricConflict
            {
                CandidateId = StableCandidateId(key, representatives),
                Key = key,
                Label = SharedText(representatives.Select(m => m.Label)),
                Qualifier = SharedText(representatives.Select(m => m.Scenario)),
                Mentions = representatives
            };
            found.Add(new RankedConflict
            {
                Conflict = conflict,
                Tier = tier,
                Signature = string.Join(";", representatives.Select(m => m.Slide.ToString(CultureInfo.InvariantCulture) + "=" + NormalizePart(m.Label) + "/" + NormalizePart(m.Qualifier) + "=" + (m.Value ?? "")))
            });
        }

        private static bool AreCompatible(ParsedMention left, ParsedMention right)
        {
            // Pairs with the same key are excluded because tier 0 already reports them. Period and
            // scenario must match exactly, and the labels must be token subsets of each other, for
            // example "ebitda" and "adjusted ebitda".
            if (string.Equals(left.Key, right.Key, StringComparison.Ordinal)) return false;
            if (!string.Equals(left.Period, right.Period, StringComparison.Ordinal)) return false;
            if (!string.Equals(left.Scenario, right.Scenario, StringComparison.Ordinal)) return false;
            if (!TokensContain(left.NormLabel, right.NormLabel)) return false;
            bool leftBlank = left.NormQualifier.Length == 0;
            bool rightBlank = right.NormQualifier.Length == 0;
            // A blank qualifier never pairs with a non-blank one, so a scoped figure is not
            // compared against an unscoped one.
            if (leftBlank != rightBlank) return false;
            if (leftBlank) return true;
            return TokensContain(left.NormQualifier, right.NormQualifier);
        }

        private static bool TokensContain(string a, string b)
        {
            var tokensA = new HashSet<string>(a.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            var tokensB = new HashSet<string>(b.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // Empty token sets never contain each other. Without this check an empty set would
            // count as a subset of everything.
            if (tokensA.Count == 0 || tokensB.Count == 0) return false;
            return tokensA.IsSubsetOf(tokensB) || tokensB.IsSubsetOf(tokensA);
        }

        private static string NormalizeMetricId(string metricId)
        {
            if (string.IsNullOrWhiteSpace(metricId)) return "";
            string lowered = metricId.ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            string cleaned = NonKeyCharRegex.Replace(lowered, " ");
            return WhitespaceRegex.Replace(cleaned, " ").Trim().Replace(' ', '_');
        }

        private static List<List<ParsedMention>> BuildClusters(List<ParsedMention> bucket)
        {
            var clusters = new List<List<ParsedMention>>();
            // Values are visited in ascending order, and each one joins the first cluster whose
            // lowest member agrees with it. A chain of values each within tolerance of its
            // neighbour can therefore still split into several clusters.
            foreach (var item in bucket.OrderBy(p => p.Value))
            {
                // Comparing only against c[0] makes the cluster anchored at its smallest value.
                // Membership does not spread through intermediate values.
                var cluster = clusters.FirstOrDefault(c => Agrees(c[0], item));
                if (cluster != null) cluster.Add(item);
                else clusters.Add(new List<ParsedMention> { item });
            }
            return clusters;
        }

        private static bool Agrees(ParsedMention a, ParsedMention b)
        {
            double tolerance = Math.Max(a.Tolerance, b.Tolerance);
            // The relative 1e-12 slack absorbs floating-point noise from the magnitude multiply.
            // Without it, two identical written values with zero decimals and large multipliers
            // could fail an exact comparison.
            return Math.Abs(a.Value - b.Value) <= tolerance + (Math.Abs(a.Value) + Math.Abs(b.Value)) * 1e-12;
        }

        private static bool SpansSlides(List<List<ParsedMention>> clusters)
        {
            // This returns true when any two different clusters hold mentions on different slides.
            // Disagreement that only occurs within a single slide is not reported.
            for (int i = 0; i < clusters.Count; i++)
                for (int j = i + 1; j < clusters.Count; j++)
                    foreach (ParsedMention x in clusters[i])
                        foreach (ParsedMention y in clusters[j])
                            if (x.Mention.Slide != y.Mention.Slide) return true;
            return false;
        }

        private static string StableCandidateId(string key, IEnumerable<AiMetricMention> mentions)
        {
            string raw = key + "|" + string.Join("|", mentions.Select(m => (m.Slide + ":" + m.SourceRef + ":" + m.Value).ToLowerInvariant()));
            unchecked
            {
                // This is a 32-bit FNV-1a hash over the UTF-16 characters. The unchecked block
                // lets the multiply wrap around, so the same key and mentions always produce the
                // same id.
                uint hash = 2166136261;
                foreach (char c in raw) hash = (hash ^ c) * 16777619;
                return "metric-" + hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        private static string ResolveScenario(AiMetricMention mention)
        {
            string declared = NormalizePart(mention.Scenario);
            string inferred = InferScenario(string.Join(" ", new[] { mention.Label, mention.Qualifier, mention.Scope }.Where(v => !string.IsNullOrWhiteSpace(v))));
            // Scenarios conflict only when neither token set contains the other. A declared "base"
            // still fits an inferred "base" even when the text adds other words.
            if (declared.Length > 0 && inferred.Length > 0 && !TokensContain(declared, inferred)) return InvalidScenario;
            return declared.Length > 0 ? declared : inferred;
        }

        private static string InferScenario(string text)
        {
            string normalized = NormalizePart(text);
            if (normalized.Length == 0) return "";
            string[] scenarios = { "sponsor", "management", "downside", "upside", "base", "bear", "bull" };
            var tokens = new HashSet<string>(normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            // Several scenario words can match, and they are joined in the array's order, so "bull
            // base case" infers "base bull".
            return string.Join(" ", scenarios.Where(tokens.Contains));
        }

        private static string SharedText(IEnumerable<string> values)
        {
            var distinct = values.Select(v => (v ?? "").Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The result is non-empty only when the representatives agree on a single text,
            // ignoring case. Otherwise it is blank.
            return distinct.Count == 1 ? distinct[0] : "";
        }

        // -------- patterns & unit suffixes --------

        // A trailing parenthetical only ever names an adjustment or scope ((Adjusted), (incl. warrants)),
        // never the core label, so parentheticals are stripped rather than grouped into the key. A bracket is masked too
        // because a comment/highlight-marked name carries one ("Platform AI [1]") and would otherwise never bucket.
        private static readonly Regex ParentheticalRegex = new Regex(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
        private static readonly Regex NonKeyCharRegex = new Regex(@"[^a-z0-9 ]", RegexOptions.Compiled);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        // A period marker folded into the comparison key wherever it appears in a label or qualifier:
        // FY21E / CY2025 / Q1 2024 / 2021A / LTM. Normalizing it lets the model write the same period two ways.
        private static readonly Regex PeriodMarkerRegex = new Regex(
            @"(?<fy>\b(?:fy|cy)\s*'?(?<fydigits>\d{2,4})\s*[aep]?\b)|(?<yr>\b(?<yrdigits>(?:19|20)\d{2})[aep]?\b)|(?<kw>\b(?:q[1-4]|h[12]|ltm|ntm|ytd|mrq)\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Longest-first so "million" matches before "m", "bn" before "b".
        private static readonly KeyValuePair<string, double>[] MagnitudeSuffixes = new[]
        {
            new KeyValuePair<string, double>("trillion", 1e12),
            new KeyValuePair<string, double>("billion", 1e9),
            new KeyValuePair<string, double>("million", 1e6),
            new KeyValuePair<string, double>("thousand", 1e3),
            new KeyValuePair<string, double>("bn", 1e9),
            new KeyValuePair<string, double>("bil", 1e9),
            new KeyValuePair<string, double>("mm", 1e6),
            new KeyValuePair<string, double>("mn", 1e6),
            new KeyValuePair<string, double>("tn", 1e12),
            new KeyValuePair<string, double>("b", 1e9),
            new KeyValuePair<string, double>("m", 1e6),
            new KeyValuePair<string, double>("k", 1e3)
        };

        private class ParsedMention
        {
            public AiMetricMention Mention;
            public string NormLabel = "";
            public string NormQualifier = "";
            public double Value;
            public double Tolerance;
            public string Key = "";
            public string Scenario = "";
            public string Period = "";
            public string Scope = "";
            public string Basis = "";
            public string Currency = "";
            public string Unit = "";
            public string SourceKey = "";
        }

        private class RankedConflict
        {
            public AiMetricConflict Conflict;
            public int Tier;
            public string Signature;
        }
    }
}
