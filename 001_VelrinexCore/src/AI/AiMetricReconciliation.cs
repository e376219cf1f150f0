using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// One numeric figure as stated on a slide.
    /// </summary>
    public class AiMetricMention
    {
        public int Slide { get; set; }

        /// <summary>Human-readable label, e.g. "Venue occupancy".</summary>
        public string Label { get; set; }

        public string Qualifier { get; set; }

        /// <summary>Printed value as written on the slide, e.g. "22.5%" or "$61.17M".</summary>
        public string Value { get; set; }

        public string MetricId { get; set; }

        public string CanonicalMetric { get; set; }

        /// <summary>Optional reporting period, e.g. "2024" or "trailing twelve months".</summary>
        public string Period { get; set; }

        /// <summary>Optional scenario label.</summary>
        public string Scenario { get; set; }

        /// <summary>Optional scope, e.g. "total portfolio".</summary>
        public string Scope { get; set; }

        /// <summary>Optional adjustment/basis label.</summary>
        public string AdjustmentBasis { get; set; }

        public string Currency { get; set; }

        public string Unit { get; set; }

        public string SourceKind { get; set; }

        /// <summary>Human source note, e.g. "Row 2, Column 6".</summary>
        public string SourceRef { get; set; }

        public string SourceKey { get; set; }
    }

    /// <summary>
    /// A group of mentions that share a label.
    /// </summary>
    public class AiMetricConflict
    {
        public string CandidateId { get; set; }
        public string Key { get; set; }
        public string Label { get; set; }
        public string Qualifier { get; set; }
        /// <summary>
        /// Starts empty, so Describe returns an empty string and Slides an empty list until
        /// mentions are added.
        /// </summary>
        public List<AiMetricMention> Mentions { get; set; } = new List<AiMetricMention>();
        public AiMetricConflictDisposition Disposition { get; set; }

        /// <summary>Distinct slide numbers the conflict was seen on, sorted.</summary>
        public List<int> Slides
        {
            // Slide numbers of zero or below are left out, so mentions without a known slide never
            // appear here; duplicates collapse, e.g. slides 4, 2, 4, 0 give [2, 4].
            get { return Mentions.Select(m => m.Slide).Where(s => s > 0).Distinct().OrderBy(s => s).ToList(); }
        }

        /// <summary>Human description of all mentions, joined with " vs ".</summary>
        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            bool first = true;
            foreach (var m in Mentions)
            {
                // The separator goes before every mention but the first, e.g. two mentions give
                // "A" vs "B" with no trailing separator.
                if (!first) sb.Append(" vs ");
                // Null values and labels print as empty quotes rather than failing, so a partly
                // filled mention still describes itself.
                sb.Append('"').Append(m.Value ?? "").Append('"');
                sb.Append(" for \"").Append(m.Label ?? "").Append('"');
                // Scenario takes precedence over Qualifier; when both are set only the scenario is
                // printed.
                if (!string.IsNullOrWhiteSpace(m.Scenario)) sb.Append(" (scenario: ").Append(m.Scenario).Append(')');
                else if (!string.IsNullOrWhiteSpace(m.Qualifier)) sb.Append(" (").Append(m.Qualifier).Append(')');
                // Invariant culture keeps the slide number free of locale-specific digit
                // formatting.
                if (m.Slide > 0) sb.Append(" on slide ").Append(m.Slide.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(m.SourceRef)) sb.Append(" [").Append(m.SourceRef).Append(']');
                first = false;
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Result of a cross-slide conflict scan. Carries how many conflicts were found in
    /// total so callers can tell when the list was capped.
    /// </summary>
    public class AiConflictScan
    {
        public List<AiMetricConflict> Conflicts { get; set; } = new List<AiMetricConflict>();

        /// <summary>Total conflicts found before any cap.</summary>
        public int TotalFound { get; set; }

        /// <summary>How many were dropped by the cap (0 when fully enumerated).</summary>
        public int Dropped { get { return Math.Max(0, TotalFound - Conflicts.Count); } }
    }

    /// <summary>
    /// Cross-slide reconciliation result over <see cref="AiMetricMention"/> values.
    /// </summary>
    public class AiMetricReconciliation
    {
        public int MentionsScanned { get; set; }
        public int ComparableGroups { get; set; }
        public List<AiMetricConflict> Confirmed { get; set; } = new List<AiMetricConflict>();
        public List<AiMetricConflict> Possible { get; set; } = new List<AiMetricConflict>();

        /// <summary>
        /// Confirmed conflicts always come before possible ones; the sequence is built on each read
        /// and reflects later changes to either list.
        /// </summary>
        public IEnumerable<AiMetricConflict> All
        {
            get { return Confirmed.Concat(Possible); }
        }
    }
}
