/*
 * Holds nine deck rules covering shape and text effects, strikethrough, fill transparency and
 * gradients, hidden and animated slides, and shrink-on-overflow autofit. Every runner enumerates
 * the snapshot's slides, checks the cancellation token once per slide, and yields results lazily
 * through CreateResult. The shape rules skip anything IsIgnored rejects, while the hidden and
 * animation rules work per slide and pass null as the shape. Each rule yields at most one result
 * per shape or per slide, so a shape with several offending runs appears only once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Reports each shape that has any effect, naming the effect kinds found.
    /// </summary>
    public sealed class ShapeEffectsRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.shape_effects";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // HasAny decides whether the shape is reported. The six flags below only build
                    // the message text, always in the order shadow, glow, reflection, soft edge,
                    // 3D, bevel.
                    if (shape.Effects == null || !shape.Effects.HasAny) continue;
                    var parts = new List<string>();
                    if (shape.Effects.HasShadow) parts.Add("shadow");
                    if (shape.Effects.HasGlow) parts.Add("glow");
                    if (shape.Effects.HasReflection) parts.Add("reflection");
                    if (shape.Effects.HasSoftEdge) parts.Add("soft edge");
                    if (shape.Effects.HasThreeD) parts.Add("3D");
                    if (shape.Effects.HasBevel) parts.Add("bevel");
                    yield return CreateResult(slide, shape,
                        $"Shape '{shape.Name}' has {string.Join(", ", parts)}.",
                        "Remove shape effects for IB-style decks.");
                }
            }
        }
    }

    public sealed class TextEffectsRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.text_effects";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    // Flattens the runs of every paragraph. Any stops at the first run with an
                    // effect, so one result covers the whole shape.
                    if (shape.TextFrame.Paragraphs.SelectMany(p => p.Runs).Any(r => r.HasTextEffect))
                        yield return CreateResult(slide, shape,
                            $"Text in '{shape.Name}' has effects (shadow/glow/reflection/3D).",
                            "Remove text effects for clean IB styling.");
                }
            }
        }
    }

    public sealed class StrikethroughFontRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.strikethrough_font";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    // Uses the same flattening as the text effect rule, but tests each run's
                    // Strikethrough flag.
                    if (shape.TextFrame.Paragraphs.SelectMany(p => p.Runs).Any(r => r.Strikethrough))
                        yield return CreateResult(slide, shape,
                            $"Text in '{shape.Name}' uses strikethrough.",
                            "Remove strikethrough — prefer clean text for IB decks.");
                }
            }
        }
    }

    public sealed class FillTransparencyRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.fill_transparency";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.Fill == null) continue;
                    // Only values strictly between 0.01 and 0.99 are flagged, so near-zero and
                    // near-one transparency pass. For example, 0.5 lies inside that range and is
                    // shown as "50%" after multiplying by 100 with F0.
                    if (shape.Fill.Transparency > 0.01f && shape.Fill.Transparency < 0.99f)
                        yield return CreateResult(slide, shape,
                            $"Shape '{shape.Name}' has fill transparency {shape.Fill.Transparency * 100:F0}%.",
                            "Use solid fills (0% transparency) for crisp IB styling.");
                }
            }
        }
    }

    public sealed class FillGradientsRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.fill_gradients";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // A shape with no fill object is not reported.
                    if (shape.Fill != null && shape.Fill.HasGradient)
                        yield return CreateResult(slide, shape,
                            $"Shape '{shape.Name}' uses a gradient fill.",
                            "Replace with a solid fill.");
                }
            }
        }
    }

    /// <summary>
    /// Slide-level rule that gives one result for each slide whose IsHidden flag is set, with no
    /// shape attached.
    /// </summary>
    public sealed class HiddenSlidesRunner : CheckRunnerBase
    {
        public override string RuleId => "content.hidden_slides";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken cancellationToken)
        {
            foreach (var slide in snapshot.Slides)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (slide.IsHidden)
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} is hidden during slideshow.",
                        "Unhide if this slide should appear.");
            }
        }
    }

    /// <summary>
    /// Slide-level rule that reports each slide whose HasAnimation flag is set. Individual animated
    /// shapes are not named.
    /// </summary>
    public sealed class AnimationRunner : CheckRunnerBase
    {
        public override string RuleId => "content.animation";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken cancellationToken)
        {
            foreach (var slide in snapshot.Slides)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (slide.HasAnimation)
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} contains animations.",
                        "Remove animations for print-style IB decks.");
            }
        }
    }

    /// <summary>
    /// Flags shapes whose text frame autofit mode is ShrinkOnOverflow.
    /// </summary>
    public sealed class ShrinkTextRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.shrink_text_on_overflow";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken cancellationToken)
        {
            foreach (var slide in snapshot.Slides)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    // Only the text frame is needed here, not its paragraphs, so a frame whose
                    // paragraph list is null is still checked.
                    if (shape.TextFrame == null) continue;
                    if (shape.TextFrame.AutoSize == AutoSizeMode.ShrinkOnOverflow)
                        yield return CreateResult(slide, shape,
                            $"Text in '{shape.Name}' shrinks on overflow, causing inconsistent font sizes.",
                            "Disable autofit or resize the shape to fit the text.");
                }
            }
        }
    }
}
