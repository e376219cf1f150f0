/*
 * Finds shapes whose edges nearly but not exactly line up. For each of left, top, right and
 * bottom, the slide's top-level non-ignored shapes are sorted by that edge and each is compared
 * with its predecessor in that order. A gap above 0.05pt and below the tolerance is reported
 * against the later shape. Each shape is reported at most once per edge, so one shape can yield up
 * to four results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags shapes whose left, top, right or bottom edges are within {tolerance_pt} of each other
    /// but not exactly equal — i.e. likely meant to align and don't.
    /// Default tolerance 2pt.
    /// </summary>
    public sealed class MisalignedShapesRunner : CheckRunnerBase
    {
        public override string RuleId => "layout.misaligned_shapes";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // Read as an integer parameter, so the tolerance is whole points; default 2.
            float tol = config.GetParamInt(RuleId, "tolerance_pt", 2);

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                // Grouped children are excluded by ParentShapeId, and fewer than two remaining
                // shapes leave nothing to compare.
                var shapes = AllShapes(slide).Where(s => !IsIgnored(s) && s.ParentShapeId == null).ToList();
                if (shapes.Count < 2) continue;

                foreach (var (s, axis, dist) in FindMisaligned(shapes, tol))
                {
                    yield return CreateResult(slide, s,
                        $"Shape '{s.Name}' appears misaligned ({axis} off by {dist:F1}pt).",
                        "Align with the nearby shapes or use Align > Distribute.");
                }
            }
        }

        private static IEnumerable<(ShapeSnapshot shape, string axis, float delta)> FindMisaligned(
            List<ShapeSnapshot> shapes, float tol)
        {
            // Keys are the shape Id followed by the axis name, so a shape is deduplicated per
            // edge, not across edges.
            var reported = new HashSet<string>();
            string[] axes = { "left", "top", "right", "bottom" };
            Func<ShapeSnapshot, string, float> getEdge = (s, axis) => axis switch
            {
                "left"   => s.LeftPt,
                "top"    => s.TopPt,
                "right"  => s.LeftPt + s.WidthPt,
                "bottom" => s.TopPt + s.HeightPt,
                _        => 0f,
            };

            foreach (var axis in axes)
            {
                var sorted = shapes.OrderBy(s => getEdge(s, axis)).ToList();
                for (int i = 1; i < sorted.Count; i++)
                {
                    // Only neighbors in sorted order are compared: edges at 100, 101.5 and 103
                    // give gaps of 1.5 and 1.5, both under 2, so the shapes at 101.5 and 103 are
                    // reported and the one at 100 is not.
                    float delta = Math.Abs(getEdge(sorted[i], axis) - getEdge(sorted[i - 1], axis));
                    // Gaps up to 0.05pt count as exact alignment, and gaps equal to the tolerance
                    // are not reported.
                    if (delta > 0.05f && delta < tol)
                    {
                        var s = sorted[i];
                        if (reported.Add(s.Id + axis))
                            yield return (s, axis, delta);
                    }
                }
            }
        }
    }
}
