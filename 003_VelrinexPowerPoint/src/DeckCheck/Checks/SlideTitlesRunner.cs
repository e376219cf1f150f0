/*
 * Reports slides that carry text content but whose title text is missing or whitespace-only, one
 * result per slide.
 */
using System.Collections.Generic;
using System.Linq;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags slides that have body content but no title text.
    /// </summary>
    public sealed class SlideTitlesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.slide_titles";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                // This check scans slide.Shapes directly and does not consult IsIgnored. Text in
                // placeholders of type 13 or 15 does not count as content; text in any other shape
                // does.
                bool hasContent = slide.Shapes.Any(s =>
                    s.TextFrame?.HasText == true && (!s.IsPlaceholder
                                                     || (s.PlaceholderType != 13
                                                         && s.PlaceholderType != 15)));
                if (!hasContent) continue;

                // A title made only of spaces counts as missing.
                if (string.IsNullOrWhiteSpace(slide.TitleText))
                {
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} is missing a title.",
                        "Add a title placeholder with descriptive text.");
                }
            }
        }
    }
}
