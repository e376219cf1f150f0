/*
 * Produces at most one result for the whole deck, when its slide count exceeds the "max" parameter
 * (default argument 40).
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags decks with more slides than {max} (default 40). Result anchored to deck.
    /// </summary>
    public sealed class MaxSlidesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.max_slides";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // Strictly greater: 40 slides pass, 41 produce the single result.
            int max = config.GetParamInt(RuleId, "max", 40);
            if (snapshot.Slides.Count > max)
            {
                // A new SlideSnapshot with Index 0 and a null shape is passed because the finding
                // concerns the whole deck, not one slide.
                yield return CreateResult(
                    new SlideSnapshot { Index = 0 },
                    null,
                    $"Deck has {snapshot.Slides.Count} slides (max recommended: {max}).",
                    "Trim or split the deck.");
            }
        }
    }
}
