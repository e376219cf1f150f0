/*
 * Holds seven deck rules that yield findings about text formatting: mixed line spacing, bullet
 * indentation, bullet size and bullet font, fractional font sizes, and how many font sizes and
 * font names a slide uses. Every runner enumerates the snapshot's slides and checks the
 * cancellation token once per slide. It skips shapes that IsIgnored rejects or whose text frame
 * has no paragraph list, gathers values into a set, and yields a result through CreateResult when
 * that set breaks the rule. Per-shape rules pass the shape to CreateResult, while the two
 * per-slide rules pass null. Run is an iterator, so no slide is read until the caller enumerates
 * the results.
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
    /// Flags a text frame whose non-blank paragraphs use more than one line spacing setting.
    /// </summary>
    public sealed class LineSpacingRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.line_spacing";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                // Checked once per slide, so a cancel takes effect at the next slide boundary,
                // thrown as an exception while the caller enumerates.
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    // A new set for each shape, so spacing is compared only within one text frame
                    // and never across shapes.
                    var values = new HashSet<string>();
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        // Blank paragraphs are skipped, so an empty line with leftover spacing
                        // does not count as a second value.
                        if (string.IsNullOrWhiteSpace(para.Text)) continue;
                        // Points win when both are set. For example, 12 pt gives "pt:12.0", 1.5
                        // lines gives "x:1.50" and neither gives "default". Because of the
                        // one-decimal format, 12 and 12.04 pt both become "pt:12.0" and match.
                        var key = para.LineSpacingPt.HasValue
                            ? $"pt:{para.LineSpacingPt.Value:F1}"
                            : (para.LineSpacingMultiple.HasValue ? $"x:{para.LineSpacingMultiple.Value:F2}" : "default");
                        values.Add(key);
                    }

                    if (values.Count > 1)
                        yield return CreateResult(slide, shape,
                            $"Line spacing inconsistent in '{shape.Name}' ({values.Count} distinct values).",
                            "Use a single line spacing across the text frame.");
                }
            }
        }
    }

    /// <summary>
    /// Groups bulleted paragraphs by indent level and flags a shape where one level has more than
    /// one left margin after rounding to whole points.
    /// </summary>
    public sealed class BulletIndentationRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.bullet_indentation";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;

                    // Paragraphs with no bullet or with BulletKind.None are left out, so plain
                    // text at the same level never counts.
                    var byLevel = shape.TextFrame.Paragraphs
                        .Where(p => p.Bullet != null && p.Bullet.Kind != BulletKind.None)
                        .GroupBy(p => p.IndentLevel);

                    foreach (var g in byLevel)
                    {
                        // Adding 0.5 before the cast rounds to the nearest point: 18.4 becomes 18
                        // and 18.6 becomes 19.
                        var distinct = g.Select(p => (int)(p.LeftMarginPt + 0.5f)).Distinct().ToList();
                        if (distinct.Count > 1)
                        {
                            yield return CreateResult(slide, shape,
                                $"Bullet indentation inconsistent at level {g.Key} in '{shape.Name}'.",
                                "Align bullets at the same level to the same left margin.");
                            // Stops at the first inconsistent level, so a shape yields at most one
                            // result even when several levels disagree.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports the first bulleted paragraph in a shape whose explicit bullet size lies outside 80
    /// to 120 percent of the text.
    /// </summary>
    public sealed class BulletSizeRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.bullet_size";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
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
                        if (para.Bullet == null || para.Bullet.Kind == BulletKind.None) continue;
                        if (!para.Bullet.SizePercent.HasValue) continue;
                        var pct = para.Bullet.SizePercent.Value;
                        // Both bounds are allowed: 80 and 120 pass, while 79 or 125 is reported
                        // and shown rounded with F0. A paragraph with no size percent was already
                        // skipped rather than treated as 100.
                        if (pct < 80 || pct > 120)
                        {
                            yield return CreateResult(slide, shape,
                                $"Bullet size ({pct:F0}% of text) in '{shape.Name}' is out of range.",
                                "Set bullet size to match the adjacent text (100%).");
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flags a shape whose character bullets use more than one font, not counting names in
    /// SymbolFonts.
    /// </summary>
    public sealed class BulletFontFamilyRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.bullet_font_family";

        /// <summary>
        /// Names in this set never count toward the distinct total. The comparer ignores case, so
        /// "wingdings" matches "Wingdings".
        /// </summary>
        private static readonly HashSet<string> SymbolFonts = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Arial", "Wingdings", "Wingdings 2", "Wingdings 3", "Symbol", "Webdings", "Courier New", "+mj-lt", "+mn-lt", "+mj-ea", "+mn-ea"
        };

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    var fonts = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var para in shape.TextFrame.Paragraphs)
                    {
                        if (para.Bullet == null) continue;
                        // Only character bullets are compared. Every other kind, None included, is
                        // passed over.
                        if (para.Bullet.Kind != BulletKind.Character) continue;
                        var f = para.Bullet.FontName;
                        if (string.IsNullOrWhiteSpace(f)) continue;
                        if (SymbolFonts.Contains(f)) continue;
                        fonts.Add(f);
                    }
                    if (fonts.Count > 1)
                        yield return CreateResult(slide, shape,
                            $"Bullet fonts inconsistent in '{shape.Name}' ({string.Join(", ", fonts)}).",
                            "Standardize the bullet font across the text frame.");
                }
            }
        }
    }

    /// <summary>
    /// Reports each shape that has a run whose point size has a fractional part, listing each
    /// distinct size once.
    /// </summary>
    public sealed class FractionalFontSizesRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.fractional_font_sizes";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    var fractional = new HashSet<float>();
                    foreach (var para in shape.TextFrame.Paragraphs)
                        foreach (var run in para.Runs)
                            if (run.SizePt > 0 && (run.SizePt % 1f) != 0f) fractional.Add(run.SizePt);
                    if (fractional.Count > 0)
                        yield return CreateResult(slide, shape,
                            $"Fractional font sizes in '{shape.Name}': {string.Join(", ", fractional.Select(f => f + "pt"))}.",
                            "Round to whole-number font sizes.");
                }
            }
        }
    }

    /// <summary>
    /// Counts distinct run sizes across all shapes of one slide and flags the slide when the count
    /// exceeds the configured maximum.
    /// </summary>
    public sealed class MaxFontSizesRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.max_font_sizes";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            // Comes from the rule's "max" parameter and defaults to 5, so by default six distinct
            // sizes are flagged and five are not.
            int max = config.GetParamInt(RuleId, "max", 5);
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                // One set per slide, shared by all of its shapes. Sizes compare by exact float
                // equality, so 10.5 and 10.51 count as two.
                var sizes = new HashSet<float>();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    foreach (var para in shape.TextFrame.Paragraphs)
                        foreach (var run in para.Runs)
                            if (run.SizePt > 0) sizes.Add(run.SizePt);
                }
                if (sizes.Count > max)
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} uses {sizes.Count} distinct font sizes (max {max}).",
                        $"Consolidate to {max} or fewer distinct font sizes.");
            }
        }
    }

    /// <summary>
    /// Flags a slide whose runs, across all of its shapes, name more than one font.
    /// </summary>
    public sealed class MultipleFontTypesRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.multiple_font_types";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, CancellationToken ct)
        {
            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();
                // Uses the default comparer, so unlike the bullet font check, names that differ
                // only in case count as separate fonts.
                var fonts = new HashSet<string>();
                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;
                    if (shape.TextFrame?.Paragraphs == null) continue;
                    foreach (var para in shape.TextFrame.Paragraphs)
                        foreach (var run in para.Runs)
                        {
                            var f = run.FontName;
                            // Blank names and names starting with "+" are skipped, which matches
                            // the suggestion text that excludes theme fonts.
                            if (!string.IsNullOrWhiteSpace(f) && !f.StartsWith("+")) fonts.Add(f);
                        }
                }
                if (fonts.Count > 1)
                    yield return CreateResult(slide, null,
                        $"Slide {slide.Index} mixes fonts: {string.Join(", ", fonts)}.",
                        "Use a single font family per slide (theme fonts excluded).");
            }
        }
    }
}
