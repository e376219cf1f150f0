/*
 * Compares each slide's precomputed word count with a configurable limit and reports slides
 * strictly above it, anchored to the slide rather than to a shape.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags slides with word count over {max} (default 300). Anchor is the slide.
    /// </summary>
    public sealed class MaxSlideWordsRunner : CheckRunnerBase
    {
        public override string RuleId => "content.max_slide_words";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // Read once per run from this rule's "max" parameter, with 300 passed as the default.
            int max = config.GetParamInt(RuleId, "max", 300);
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                // Strict comparison: with max 300, a slide of exactly 300 words passes and one of
                // 301 is reported.
                if (slide.WordCount > max)
                {
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} has {slide.WordCount} words (max {max}).",
                        "Reduce text or split onto multiple slides.");
                }
            }
        }
    }
}
