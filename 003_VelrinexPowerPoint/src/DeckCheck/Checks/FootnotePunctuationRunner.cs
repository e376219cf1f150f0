/*
 * Holds four check runners that each walk every slide, yield results lazily and check cancellation
 * once per slide. FootnotePunctuationRunner applies the same footnote filter as
 * FootnoteNumberStyleRunner and checks each paragraph's final punctuation. LinkedPicturesRunner
 * and InkRunner report linked pictures and inked slides. MaxBulletWordsRunner reports bulleted
 * paragraphs over a word limit. The two text runners track each paragraph's start offset within
 * the shape, advancing by paragraph length plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public sealed class FootnotePunctuationRunner : CheckRunnerBase
    {
        public override string RuleId => "content.footnote_punctuation";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // "period" requires a final ".", "!" or "?", while "none" forbids only a final ".";
            // any other value reports nothing.
            var style = config.GetParamString(RuleId, "style", "period");

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // The shape must pass IsHeaderFooterOrPageNumber, have its top below 65% of
                    // slide height and have at least one run under 10 pt, as in
                    // FootnoteNumberStyleRunner.
                    if (shape.TextFrame?.Paragraphs == null || FootnoteNumberStyleRunner.IsHeaderFooterOrPageNumber(shape)) continue;
                    if (shape.TopPt <= snapshot.SlideHeightPt * 0.65f) continue;

                    var hasShortFont = shape.TextFrame.Paragraphs.SelectMany(p => p.Runs).Any(r => r.SizePt > 0 && r.SizePt < 10f);
                    if (!hasShortFont) continue;

                    int offset = 0;
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        int paraLen = para.Text?.Length ?? 0;
                        // Trimming trailing whitespace, line breaks included, lets "Source:
                        // survey. " still end with a period. Whitespace-only paragraphs are
                        // skipped but still advance the offset.
                        var trimmed = (para.Text ?? string.Empty).TrimEnd();
                        if (trimmed.Length > 0)
                        {
                            char last = trimmed[trimmed.Length - 1];
                            bool hasTerminator = last == '.' || last == '!' || last == '?';

                            // && binds tighter than ||, so this reads as (period style and no
                            // terminator) or (none style and a final period). Under "none", a
                            // closing "!" or "?" passes.
                            if (style == "period" && !hasTerminator ||
                                style == "none" && last == '.')
                            {
                                // The last one or two visible characters are highlighted. "See
                                // note" (8 chars) marks "te" at offset + 6, and a one-character
                                // paragraph marks that character at offset + 0.
                                int matchIdx = offset + trimmed.Length - Math.Max(1, Math.Min(2, trimmed.Length));
                                yield return CreateTextResult(slide, shape, matchIdx, Math.Max(1, Math.Min(2, trimmed.Length)),
                                    $"Footnote in '{shape.Name}' doesn't match '{(style == "period" ? "end with period" : "no trailing period")}'.",
                                    style == "period" ? "Add a terminating period." : "Remove the trailing period.");
                            }
                        }
                        // The offset advances by the untrimmed length plus one separator
                        // character.
                        offset += paraLen + 1;
                    }
                }
            }
        }
    }

    public sealed class LinkedPicturesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.linked_pictures";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // Each linked picture yields one shape-level result naming its source;
                    // embedded pictures and non-picture shapes are skipped.
                    if (shape.Picture == null) continue;
                    if (!shape.Picture.IsLinked) continue;
                    yield return CreateResult(slide, shape,
                        $"Picture '{shape.Name}' is linked, not embedded ({shape.Picture.LinkedSource}).",
                        "Embed the picture to avoid broken links when the deck is shared.");
                }
            }
        }
    }

    public sealed class InkRunner : CheckRunnerBase
    {
        public override string RuleId => "content.ink";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                // A slide yields at most one result however many strokes it has, and the result
                // carries no shape.
                if (!slide.HasInk) continue;
                yield return CreateResult(slide, null,
                    $"Slide {slide.Index} contains ink / pen annotations.",
                    "Remove ink strokes before sharing the deck externally.");
            }
        }
    }

    public sealed class MaxBulletWordsRunner : CheckRunnerBase
    {
        public override string RuleId => "content.max_bullet_words";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, Config.DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // Paragraphs with more than max words are reported, and exactly max passes.
            var max = config.GetParamInt(RuleId, "max", 40);

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;

                    int offset = 0;
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        int paraLen = para.Text?.Length ?? 0;
                        // Any bullet kind other than None counts, numbered lists included. Plain
                        // paragraphs are skipped but still advance the offset.
                        if (para.Bullet != null && para.Bullet.Kind != BulletKind.None)
                        {
                            // Words are runs of non-whitespace, so "Revenue grew 5% - see note"
                            // counts 6, the lone dash included.
                            var wordCount = string.IsNullOrWhiteSpace(para.Text) ? 0 : WordRe.Matches(para.Text).Count;
                            if (wordCount > max)
                            {
                                // The whole paragraph is highlighted, from its start offset for
                                // its full length.
                                yield return CreateTextResult(slide, shape, offset, paraLen,
                                    $"Bullet in '{shape.Name}' has {wordCount} words (max {max}).",
                                    "Shorten the bullet or split into multiple bullets.");
                            }
                        }
                        offset += paraLen + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Punctuation attached to a word does not split it, since only whitespace separates
        /// matches.
        /// </summary>
        private static readonly Regex WordRe = new Regex(@"\S+", RegexOptions.Compiled);
    }
}
