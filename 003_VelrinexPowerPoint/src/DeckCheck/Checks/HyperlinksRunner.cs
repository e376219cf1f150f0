using System.Collections.Generic;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags any non-Velrinex hyperlink in the deck (action links pointing to files,
    /// emails, etc.). Velrinex-created anchor links are skipped via the IsVelrinexLink flag.
    /// </summary>
    public sealed class HyperlinksRunner : CheckRunnerBase
    {
        public override string RuleId => "content.hyperlinks";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        foreach (var run in para.Runs)
                        {
                            // Every non-Velrinex link run is reported separately, so one shape can
                            // yield several results.
                            if (run.Hyperlink == null) continue;
                            // Links flagged IsVelrinexLink are treated as internal anchors and
                            // never reported.
                            if (run.Hyperlink.IsVelrinexLink) continue;
                            yield return CreateResult(slide, shape,
                                $"Hyperlink in '{shape.Name}' → {run.Hyperlink.Address}.",
                                "Verify the link is intentional and resolves correctly.");
                        }
                    }
                }
            }
        }
    }
}
