/*
 * Reports each top-level, non-ignored shape whose bounds cross an inner margin measured from the
 * slide edges. The margin comes from the "margin_pt" parameter with default 18, and the slide
 * width and height come from the snapshot, shared by all slides.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags shapes whose bounds extend beyond the configurable margin (default 18pt / 0.25 inch).
    /// Skips shapes fully nested inside group parents.
    /// </summary>
    public sealed class ShapeOutsideMarginsRunner : CheckRunnerBase
    {
        public override string RuleId => "layout.shape_outside_margins";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            float margin = config.GetParamInt(RuleId, "margin_pt", 18);
            float slideW = snapshot.SlideWidthPt;
            float slideH = snapshot.SlideHeightPt;

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.ParentShapeId != null) continue; // skip children inside groups
                    var r = shape.BoundsPt;
                    // A 0.5pt slack on every side absorbs rounding: with an 18pt margin on a
                    // 720pt-wide slide, a left edge of 17.6 or a right edge of 702.4 passes, while
                    // a left edge of 17.4 is reported.
                    if (r.Left < margin - 0.5f || r.Top < margin - 0.5f
                        || r.Right > slideW - margin + 0.5f || r.Bottom > slideH - margin + 0.5f)
                    {
                        yield return CreateResult(slide, shape,
                            $"Shape '{shape.Name}' sits outside the {margin:F0}pt slide margin.",
                            "Resize or move the shape inside the margin.");
                    }
                }
            }
        }
    }
}
