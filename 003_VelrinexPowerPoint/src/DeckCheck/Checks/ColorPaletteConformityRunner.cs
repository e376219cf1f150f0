/*
 * Reports text, fill and line colors on each non-ignored shape whose RGB value is not in the
 * palette currently loaded by ColorPaletteManager. Run first builds a set of 0xRRGGBB integers
 * from that palette. It then walks every slide and shape, masking each explicit color to its low
 * 24 bits so the alpha byte never affects the comparison. Scheme-driven text runs and
 * theme-colored fills are skipped. A per-shape set makes each off-palette color produce one result
 * per shape, even when it appears in several runs or as both text and fill.
 */
using System;
using System.Collections.Generic;
using Velrinex.Core.ColorPalette;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    /// <summary>
    /// Flags shape/text colors that aren't in the active palette.
    /// Honors Velrinex's ColorPaletteManager — does NOT enumerate ActivePresentation.SlideMaster.Theme.ThemeColorScheme.
    /// </summary>
    public sealed class ColorPaletteConformityRunner : CheckRunnerBase
    {
        public override string RuleId => "formatting.color_palette_conformity";

        public override IEnumerable<DeckCheckResult> Run(DeckSnapshot snapshot, DeckCheckConfig config, System.Threading.CancellationToken ct)
        {
            // A null set (no palette, or loading threw) and an empty set (no parsable colors) both
            // end the check with no results, so a missing palette does not flag every color in the
            // deck.
            var paletteSet = LoadPaletteRgbSet(out var paletteName);
            if (paletteSet == null)
                yield break;
            if (paletteSet.Count == 0)
                yield break;

            foreach (var slide in snapshot.Slides)
            {
                ct.ThrowIfCancellationRequested();

                foreach (var shape in AllShapes(slide))
                {
                    if (IsIgnored(shape)) continue;

                    // Shared by the text, fill and line checks below: a shape whose text and
                    // outline are both #FF0000 gets only the text result.
                    var reportedPerShape = new HashSet<int>();

                    // Text colors
                    if (shape.TextFrame?.Paragraphs != null)
                    {
                        foreach (var para in shape.TextFrame.Paragraphs)
                        {
                            foreach (var run in para.Runs)
                            {
                                if (run.IsFontColorSchemeDriven) continue; // theme-driven, allowed
                                if (!run.FontColor.HasValue) continue;
                                // Masking drops the alpha byte: opaque red 0xFFFF0000 becomes
                                // 0xFF0000, which matches the parsed palette entry "#FF0000".
                                int rgb = run.FontColor.Value.ToArgb() & 0xFFFFFF;
                                // Add runs only for off-palette colors and returns false on a
                                // repeat, so a color already reported for this shape is not
                                // reported again.
                                if (!paletteSet.Contains(rgb) && reportedPerShape.Add(rgb))
                                {
                                    yield return CreateResult(slide, shape,
                                        $"Text color #{rgb:X6} in '{shape.Name}' not in '{paletteName}' palette.",
                                        "Replace with a color from the active palette.");
                                }
                            }
                        }
                    }

                    // Fill color
                    if (shape.Fill?.SolidColor.HasValue == true && shape.Fill.Transparency < 0.99f
                        && !shape.Fill.IsThemeColor)
                    {
                        // Reached only for solid fills below 0.99 transparency that are not theme
                        // colors; nearly invisible fills are ignored.
                        int rgb = shape.Fill.SolidColor.Value.ToArgb() & 0xFFFFFF;
                        if (!paletteSet.Contains(rgb) && reportedPerShape.Add(rgb))
                        {
                            yield return CreateResult(slide, shape,
                                $"Fill color #{rgb:X6} in '{shape.Name}' not in '{paletteName}' palette.",
                                "Replace with a color from the active palette.");
                        }
                    }

                    // Line color
                    if (shape.Line != null && shape.Line.Visible && shape.Line.Color.HasValue)
                    {
                        // Only visible outlines with an explicit color are checked; unlike text
                        // and fill, no theme flag is consulted here.
                        int rgb = shape.Line.Color.Value.ToArgb() & 0xFFFFFF;
                        if (!paletteSet.Contains(rgb) && reportedPerShape.Add(rgb))
                        {
                            yield return CreateResult(slide, shape,
                                $"Line color #{rgb:X6} in '{shape.Name}' not in '{paletteName}' palette.",
                                "Replace with a color from the active palette.");
                        }
                    }
                }
            }
        }

        /// <summary>Returns the set of RGB ints (0xRRGGBB) of the active Velrinex palette, or
        /// null if no palette is loaded.</summary>
        private static HashSet<int> LoadPaletteRgbSet(out string paletteName)
        {
            // Default name used in messages when the palette has no name or loading fails before a
            // palette is read.
            paletteName = "active";
            try
            {
                var mgr = new ColorPaletteManager();
                mgr.LoadFromSettings();
                var pal = mgr.CurrentPalette;
                // A missing palette or color list gives null; a palette whose entries are all
                // blank or malformed gives an empty set.
                if (pal?.Colors == null) return null;
                paletteName = pal.Name ?? "active";

                var set = new HashSet<int>();
                foreach (var nc in pal.Colors)
                {
                    if (string.IsNullOrWhiteSpace(nc.Color)) continue;
                    if (TryParseHexRgb(nc.Color, out var rgb)) set.Add(rgb);
                }
                return set;
            }
            catch (Exception)
            {
                // Any exception while loading settings is treated as no palette, so the check
                // yields nothing instead of failing the run.
                return null;
            }
        }

        /// <summary>
        /// Leading '#' characters are removed before whitespace is trimmed, so "#1A2B3C" gives
        /// 0x1A2B3C but " #1A2B3C" keeps its '#' and fails the six-character length test, as do
        /// three- or eight-digit forms.
        /// </summary>
        private static bool TryParseHexRgb(string hex, out int rgb)
        {
            rgb = 0;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            var s = hex.TrimStart('#').Trim();
            if (s.Length != 6) return false;
            try
            {
                // Convert.ToInt32 throws on non-hex characters such as "12G456"; the catch turns
                // that into false.
                rgb = Convert.ToInt32(s, 16) & 0xFFFFFF;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
