/*
 * Plain data holders for deck extraction: an options object choosing speaker notes, numeric-only
 * content, a slide range and a per-shape character cap, and a result object carrying the text,
 * slide counts, scope text, warnings, excluded image count and metric mentions.
 */
using System.Collections.Generic;
using Velrinex.Core.AI;

namespace Velrinex.PowerPoint.Services
{
    public class AiDeckExtractionOptions
    {
        public bool IncludeSpeakerNotes { get; set; }
        public bool NumericContentOnly { get; set; }
        public int FromSlide { get; set; }
        public int ToSlide { get; set; }
        /// <summary>
        /// The per-shape cap starts at 4000 characters, while every other option starts at its
        /// type's default of false or zero.
        /// </summary>
        public int MaxCharsPerShape { get; set; } = 4000;
    }

    public class AiDeckExtract
    {
        public string ContentText { get; set; }
        public int TotalSlides { get; set; }
        public int IncludedSlides { get; set; }
        public string ScopeDescription { get; set; }
        public List<string> ExtractionWarnings { get; set; } = new List<string>();
        public int ExcludedImageShapes { get; set; }
        public List<AiMetricMention> MetricMentions { get; set; } = new List<AiMetricMention>();
    }

}
