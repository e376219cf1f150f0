/*
 * Reports each non-ignored picture shape whose snapshot flags a changed aspect ratio, one result
 * per picture; shapes without picture data are passed over.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class ImageDistortionRunner : CheckRunnerBase
    {
        public override string RuleId => "content.image_distortion";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // IsDistorted is used as given: no width-to-height ratio is computed here, and
                    // the null test keeps non-picture shapes from being dereferenced.
                    if (shape.Picture == null || !shape.Picture.IsDistorted) continue;
                    yield return CreateResult(slide, shape,
                        $"Picture '{shape.Name}' is distorted (aspect ratio changed).",
                        "Restore original proportions with Picture Format > Reset Picture & Size.");
                }
            }
        }
    }
}
