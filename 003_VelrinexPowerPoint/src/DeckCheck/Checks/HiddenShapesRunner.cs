/*
 * Reports every non-ignored shape whose Visible flag is false, one result per shape, on every
 * slide; no configuration parameters are read.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class HiddenShapesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.hidden_shapes";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                // Cancellation is polled once per slide, before that slide's shapes are visited.
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.Visible) continue;
                    yield return CreateResult(slide, shape,
                        $"Shape '{shape.Name}' is hidden.",
                        "Delete if unused, or unhide if intended.");
                }
            }
        }
    }
}
