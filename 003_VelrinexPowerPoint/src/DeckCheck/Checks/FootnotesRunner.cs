using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Detects body text that appears to reference a footnote but where the slide has no
    /// footnote text block (a small-font, bottom-positioned shape), and the reverse.
    /// Heuristic: any text containing superscript-style markers
    /// (Unicode superscripts U+2070-U+2079, ², ³, ¹) or superscript runs, joined with a small bottom-positioned text shape.
    /// </summary>
    public sealed class FootnotesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.footnotes";

        private static readonly Regex SuperscriptMarker = new Regex(
            @"[\u2070-\u2079\u00B2\u00B3\u00B9]", RegexOptions.Compiled);

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                bool hasMarker = false;
                bool hasFootnoteBlock = false;
                // Collected matches are not read later in this method; only the two flags decide
                // the result.
                var markers = new List<(ShapeSnapshot shape, Match match)>();

                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    // The regex counts only superscript characters U+2070 to U+2079, ², ³ and ¹ in
                    // the plain text.
                    var text = shape.TextFrame.PlainText;
                    if (!string.IsNullOrEmpty(text))
                    {
                        foreach (Match m in SuperscriptMarker.Matches(text))
                        {
                            hasMarker = true;
                            markers.Add((shape, m));
                        }
                    }

                    // Also accept explicit superscript font attribute as a marker
                    foreach (var p in shape.TextFrame.Paragraphs)
                        foreach (var r in p.Runs)
                            if (r.Superscript && !string.IsNullOrEmpty(r.Text))
                                hasMarker = true;

                    // Footnote block heuristic: small text near the bottom of the slide
                    bool isBottom = shape.TopPt > snapshot.SlideHeightPt * 0.7f;
                    // A footnote block needs a run below 9pt whose top lies in the lowest 30% of
                    // the slide; runs with no size (0) never qualify.
                    bool isSmallText = shape.TextFrame.Paragraphs.SelectMany(p => p.Runs).Any(r => r.SizePt > 0 && r.SizePt < 9f);
                    if (isBottom && isSmallText) hasFootnoteBlock = true;
                }

                // A slide with both markers and a block, or neither, passes; pairing of individual
                // markers to notes is not checked.
                if (hasMarker && !hasFootnoteBlock)
                {
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} has footnote marker(s) but no footnote text block.",
                        "Add a footnote text block at the bottom of the slide.");
                }
                else if (!hasMarker && hasFootnoteBlock)
                {
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} has footnote text but no marker reference.",
                        "Add a superscript reference to the body text.");
                }
            }
        }
    }
}
