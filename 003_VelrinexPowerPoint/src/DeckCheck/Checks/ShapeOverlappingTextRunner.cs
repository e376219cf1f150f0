/*
 * Reports shapes without text that sit above a text shape in Z-order and cover more than 10% of
 * its area. The slide's top-level non-ignored shapes are split into text and non-text lists, and
 * each text shape is tested against every non-text shape by intersecting their point bounds. At
 * most one result is produced per text shape.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags non-text shapes whose Z-order places them above a text shape and whose
    /// bounds intersect significantly.
    /// Significant overlap = >10% of text shape area covered.
    /// </summary>
    public sealed class ShapeOverlappingTextRunner : CheckRunnerBase
    {
        public override string RuleId => "layout.shape_overlapping_text";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                var allShapes = AllShapes(slide).Where(s => !IsIgnored(s) && s.ParentShapeId == null).ToList();
                var textShapes = allShapes.Where(s => s.TextFrame != null && s.TextFrame.HasText).ToList();
                var nonText   = allShapes.Where(s => s.TextFrame == null || !s.TextFrame.HasText).ToList();

                foreach (var text in textShapes)
                {
                    var tb = text.BoundsPt;
                    // Zero or negative text bounds would give a zero area and a division by zero
                    // in the ratio below.
                    if (tb.Width <= 0 || tb.Height <= 0) continue;
                    float textArea = tb.Width * tb.Height;

                    foreach (var nt in nonText)
                    {
                        if (nt.Id == text.Id) continue;
                        if (nt.ZOrder <= text.ZOrder) continue; // nt is behind text — fine

                        // Shapes that only touch edge to edge give a zero-width intersection,
                        // which IsEmpty treats as no overlap.
                        var inter = RectangleF.Intersect(tb, nt.BoundsPt);
                        if (inter.IsEmpty) continue;
                        float overlapArea = inter.Width * inter.Height;
                        // Example: a 100×50 text box (area 5000) with a 20×30 overlap (600) gives
                        // 0.12 and is reported; a 20×25 overlap (500) gives exactly 0.10 and is
                        // not.
                        if (overlapArea / textArea <= 0.10f) continue;

                        yield return CreateResult(slide, nt,
                            $"Shape '{nt.Name}' overlaps text shape '{text.Name}'.",
                            "Reorder Z (send to back) or move the overlapping shape.");
                        // Leaves this text shape after its first offending shape, so other shapes
                        // covering the same text are not reported, while one shape covering two
                        // text boxes can be reported twice.
                        break;
                    }
                }
            }
        }
    }
}
