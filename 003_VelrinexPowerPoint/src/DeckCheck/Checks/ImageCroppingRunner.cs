/*
 * Reports each non-ignored picture shape whose snapshot marks it as cropped, one result per
 * picture. Shapes without picture data are skipped, and no configuration is read.
 */
using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class ImageCroppingRunner : CheckRunnerBase
    {
        public override string RuleId => "content.image_cropping";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // Picture is null for non-picture shapes, so the null test has to come first
                    // to keep IsCropped from being read on a null reference.
                    if (shape.Picture == null || !shape.Picture.IsCropped) continue;
                    yield return CreateResult(slide, shape,
                        $"Picture '{shape.Name}' has crop values applied.",
                        "Compress the picture to physically remove the cropped pixels.");
                }
            }
        }
    }
}
