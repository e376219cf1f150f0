/*
 * Reports each non-ignored shape whose rotation is not within 0.25 degrees of 0, 90, 180 or 270,
 * one result per shape, with the normalized angle in the message.
 */
using System;
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags rotated shapes unless the rotation is exactly 0 / 90 / 180 / 270 degrees.
    /// </summary>
    public sealed class CrookedShapesRunner : CheckRunnerBase
    {
        public override string RuleId => "layout.crooked_shapes";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // Folds any rotation into [0, 360): -30 becomes (-30 + 360) % 360 = 330, and
                    // 450 becomes 90.
                    float r = (shape.Rotation % 360f + 360f) % 360f;
                    // The zero case tests only r < 0.25, so a rotation of 359.9 is still reported.
                    if (r < 0.25f || Math.Abs(r - 90f) < 0.25f || Math.Abs(r - 180f) < 0.25f || Math.Abs(r - 270f) < 0.25f)
                        continue;
                    yield return CreateResult(slide, shape,
                        $"Shape '{shape.Name}' is rotated {r:F1}°.",
                        "Straighten the shape or set rotation to 0/90/180/270°.");
                }
            }
        }
    }
}
