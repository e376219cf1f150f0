using System;
using System.Collections.Generic;
using System.Drawing;
using Velrinex.PowerPoint.Helpers;
using Velrinex.PowerPoint.Models;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Complete read-only copy of a deck's formatting state.
    /// Captured once by DeckSnapshotBuilder from the COM object model,
    /// then consumed by all checks without further PowerPoint interop.
    /// </summary>
    public sealed class DeckSnapshot
    {
        #region --- Deck metadata ---

        /// <summary>Presentation name (file name portion).</summary>
        public string PresentationName { get; set; }

        /// <summary>Full path to the presentation file, or empty if unsaved.</summary>
        public string FullPath { get; set; }

        /// <summary>When this snapshot was captured.</summary>
        public DateTime CapturedAt { get; set; }

        /// <summary>Slide width in points.</summary>
        public float SlideWidthPt { get; set; }

        /// <summary>Slide height in points.</summary>
        public float SlideHeightPt { get; set; }

        /// <summary>Theme name from ThemeFontScheme.Name, or empty if unavailable.</summary>
        public string ActiveThemeName { get; set; }

        /// <summary>Names of slide masters present in the deck.</summary>
        public List<string> SlideMasterNames { get; set; } = new List<string>();

        /// <summary>Set when the snapshot was captured from a cached subset.</summary>
        public bool IsPartial { get; set; }

        /// <summary>
        /// Theme font names (major + minor), captured as cheap metadata.
        /// </summary>
        public List<string> ThemeFontNames { get; set; } = new List<string>();

        /// <summary>
        /// The current PowerPoint theme color slots, captured cheaply once per snapshot.
        /// </summary>
        public Dictionary<string, Color> ThemeColors { get; set; } = new Dictionary<string, Color>();

        #endregion --- Deck metadata ---

        #region --- Color inventory ---

        /// <summary>
        /// Pre-computed index of every solid color found during capture, keyed by ColorRefConverter.ToBgr.
        /// </summary>
        public Dictionary<int, ColorUsage> ColorInventory { get; set; } = new Dictionary<int, ColorUsage>();

        #endregion --- Color inventory ---

        #region --- Slides ---

        /// <summary>All slides in document order.</summary>
        public List<SlideSnapshot> Slides { get; set; } = new List<SlideSnapshot>();

        #endregion --- Slides ---
    }

    /// <summary>
    /// A captured color with metadata about where it appears in the deck.
    /// Enables checks to work from the snapshot without calling
    /// COM enumeration methods like CollectAllUserColorRefs.
    /// </summary>
    public sealed class ColorUsage
    {
        /// <summary>The captured color.</summary>
        public Color Color { get; set; }

        /// <summary>Total word count where this color appears as font color.</summary>
        public int WordCount { get; set; }

        /// <summary>Count of shapes using this color as fill (solid only).</summary>
        public int ShapeCount { get; set; }

        /// <summary>
        /// Locations where this color appears. Detail sufficient for replacement
        /// dispatch and for the color pane's export string.
        /// </summary>
        public List<ColorUsageLocation> Locations { get; set; } = new List<ColorUsageLocation>();
    }

    /// <summary>
    /// A single location where a color was encountered during capture.
    /// </summary>
    public sealed class ColorUsageLocation
    {
        /// <summary>1-based slide index.</summary>
        public int SlideIndex { get; set; }

        /// <summary>Shape ID string, or null for deck-level/theme locations.</summary>
        public string ShapeId { get; set; }

        /// <summary>Shape name, or null.</summary>
        public string ShapeName { get; set; }

        /// <summary>Where the color appears: FontColor, SolidFill, LineColor, or ThemeColor.</summary>
        public ColorSurface Surface { get; set; }

        /// <summary>Human-readable label for display purposes (e.g., "Slide 3, SolidFill").</summary>
        public string DisplayLabel { get; set; }
    }
}
