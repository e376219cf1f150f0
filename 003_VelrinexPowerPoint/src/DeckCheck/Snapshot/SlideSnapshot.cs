using System;
using System.Collections.Generic;
using System.Drawing;
using Velrinex.PowerPoint.Helpers;
using Velrinex.PowerPoint.Models;
using Newtonsoft.Json;

namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    #region --- Slide snapshot ---

    /// <summary>
    /// Read-only copy of a single slide's state.
    /// </summary>
    public sealed class SlideSnapshot
    {
        #region --- Identity ---

        /// <summary>1-based slide index (VBA Slide.Index).</summary>
        public int Index { get; set; }

        /// <summary>Slide name from the object model.</summary>
        public string Name { get; set; }

        /// <summary>Name of the layout this slide uses (e.g., "Title and Content").</summary>
        public string LayoutName { get; set; }

        /// <summary>Name of the slide master this slide's layout belongs to.</summary>
        public string MasterName { get; set; }

        /// <summary>Title text extracted from the slide's title placeholder, or null if none.</summary>
        public string TitleText { get; set; }

        #endregion --- Identity ---

        #region --- Slide-level flags ---

        /// <summary>True if the slide is hidden.</summary>
        public bool IsHidden { get; set; }

        /// <summary>True if the slide has animations.</summary>
        public bool HasAnimation { get; set; }

        /// <summary>True if the slide has ink annotations.</summary>
        public bool HasInk { get; set; }

        /// <summary>Total word count across all text frames on the slide.</summary>
        public int WordCount { get; set; }

        #endregion --- Slide-level flags ---

        #region --- Shapes ---

        /// <summary>All shapes on this slide in Z-order (groups have GroupChildren populated).</summary>
        public List<ShapeSnapshot> Shapes { get; set; } = new List<ShapeSnapshot>();

        #endregion --- Shapes ---
    }

    #endregion --- Slide snapshot ---

    #region --- Shape snapshot ---

    /// <summary>
    /// Read-only copy of a single shape's formatting state.
    /// </summary>
    public sealed class ShapeSnapshot
    {
        // -- Ignore sentinel ---
        // Shapes whose AlternativeText contains this sentinel are skipped during capture.
        public const string IgnoreSentinel = "__VelrinexIgnore__";

        #region --- Identity ---

        /// <summary>Shape.Id (stable within the deck session).</summary>
        public string Id { get; set; }

        /// <summary>Shape.Name.</summary>
        public string Name { get; set; }

        /// <summary>Shape.ParentGroup.Id when this shape is a group child, otherwise null.</summary>
        public string ParentShapeId { get; set; }

        /// <summary>Z-order position (ZOrderPosition).</summary>
        public int ZOrder { get; set; }

        /// <summary>Shape type classification (placeholder, autoshape, picture, table, chart, etc.).</summary>
        public ShapeKind Kind { get; set; }

        /// <summary>Raw MsoShapeType integer for cases where ShapeKind is insufficient.</summary>
        public int MsoShapeType { get; set; }

        /// <summary>Auto-shape type integer (Shape.AutoShapeType); zero otherwise.</summary>
        public int AutoShapeType { get; set; }

        /// <summary>True when this shape is a slide placeholder (Shape.Placeholder != null).</summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>Placeholder semantic type (PpPlaceholderType integer) when IsPlaceholder is true; zero otherwise.</summary>
        public int PlaceholderType { get; set; }

        #endregion --- Identity ---

        #region --- Geometry (points) ---

        /// <summary>Shape left position in points.</summary>
        public float LeftPt { get; set; }

        /// <summary>Shape top position in points.</summary>
        public float TopPt { get; set; }

        /// <summary>Shape width in points.</summary>
        public float WidthPt { get; set; }

        /// <summary>Shape height in points.</summary>
        public float HeightPt { get; set; }

        /// <summary>Shape rotation in degrees clockwise.</summary>
        public float Rotation { get; set; }

        /// <summary>True if the shape is flipped horizontally.</summary>
        public bool FlippedH { get; set; }

        /// <summary>True if the shape is flipped vertically.</summary>
        public bool FlippedV { get; set; }

        #endregion --- Geometry (points) ---

        #region --- Flags ---

        /// <summary>True if the shape is visible.</summary>
        public bool Visible { get; set; }

        /// <summary>True if the shape is locked.</summary>
        public bool Locked { get; set; }

        /// <summary>Alt-text description, or null/empty if none.</summary>
        public string AlternativeText { get; set; }

        /// <summary>Shape title (accessibility name), distinct from AlternativeText.</summary>
        public string Title { get; set; }

        #endregion --- Flags ---

        #region --- Sub-snapshots ---

        /// <summary>Text frame snapshot, or null if the shape has no text frame.</summary>
        public TextFrameSnapshot TextFrame { get; set; }

        /// <summary>Fill snapshot.</summary>
        public FillSnapshot Fill { get; set; }

        /// <summary>Line/border snapshot.</summary>
        public LineSnapshot Line { get; set; }

        /// <summary>Effect/shadow snapshot.</summary>
        public EffectSnapshot Effects { get; set; }

        /// <summary>Picture detail snapshot, populated when Kind == Picture.</summary>
        public PictureSnapshot Picture { get; set; }

        /// <summary>Table detail snapshot, populated when Kind == Table.</summary>
        public TableSnapshot Table { get; set; }

        /// <summary>Chart detail snapshot, populated when Kind == Chart.</summary>
        public ChartSnapshot Chart { get; set; }

        /// <summary>
        /// Child shapes when this shape is a group.
        /// Null for non-group shapes.
        /// </summary>
        public List<ShapeSnapshot> GroupChildren { get; set; }

        /// <summary>
        /// Shape bounds as a points-domain RectangleF, for delegate consumption.
        /// </summary>
        public RectangleF BoundsPt
        {
            // This is rebuilt from the stored values on each read. Rotation and flips are not
            // applied, so for a rotated shape this is the unrotated box: with LeftPt 10 and
            // WidthPt 100 its Right is 110 whatever the Rotation.
            get { return new RectangleF(LeftPt, TopPt, WidthPt, HeightPt); }
        }

        #endregion --- Sub-snapshots ---
    }

    #endregion --- Shape snapshot ---

    #region --- Text frame snapshot ---

    /// <summary>
    /// Read-only copy of a text frame's paragraph-by-paragraph formatting.
    /// </summary>
    public sealed class TextFrameSnapshot
    {
        /// <summary>True if the text frame has text.</summary>
        public bool HasText { get; set; }

        /// <summary>Concatenated plain text across all paragraphs.</summary>
        public string PlainText { get; set; }

        /// <summary>Word count.</summary>
        public int WordCount { get; set; }

        /// <summary>Auto-size mode of the text frame.</summary>
        public AutoSizeMode AutoSize { get; set; }

        /// <summary>Word-wrap mode.</summary>
        public WordWrapMode WordWrap { get; set; }

        /// <summary>Left internal margin in points.</summary>
        public float MarginLeftPt { get; set; }

        /// <summary>Top internal margin in points.</summary>
        public float MarginTopPt { get; set; }

        /// <summary>Right internal margin in points.</summary>
        public float MarginRightPt { get; set; }

        /// <summary>Bottom internal margin in points.</summary>
        public float MarginBottomPt { get; set; }

        /// <summary>Vertical anchor position within the text frame.</summary>
        public VerticalAnchor VerticalAnchor { get; set; }

        /// <summary>Text orientation (horizontal, vertical).</summary>
        public TextOrientation Orientation { get; set; }

        /// <summary>True if the text overflows the shape bounds.</summary>
        public bool HasOverflow { get; set; }

        /// <summary>
        /// Paragraphs in the text frame.
        /// </summary>
        public List<ParagraphSnapshot> Paragraphs { get; set; } = new List<ParagraphSnapshot>();
    }

    /// <summary>
    /// Read-only copy of a single paragraph's formatting.
    /// </summary>
    public sealed class ParagraphSnapshot
    {
        /// <summary>Paragraph text.</summary>
        public string Text { get; set; }

        /// <summary>Outline indent level (ParagraphFormat.IndentLevel, 1-based).</summary>
        public int IndentLevel { get; set; }

        /// <summary>Line spacing value in points, or null if using percentage-based spacing.</summary>
        public float? LineSpacingPt { get; set; }

        /// <summary>Line spacing as a multiple, or null if using point-based spacing.</summary>
        public float? LineSpacingMultiple { get; set; }

        /// <summary>Space before in points.</summary>
        public float SpaceBeforePt { get; set; }

        /// <summary>Space after in points.</summary>
        public float SpaceAfterPt { get; set; }

        /// <summary>Horizontal alignment.</summary>
        public ParagraphAlignment Alignment { get; set; }

        /// <summary>Left margin (indent) in points.</summary>
        public float LeftMarginPt { get; set; }

        /// <summary>First-line indent in points (negative = hanging).</summary>
        public float FirstLineIndentPt { get; set; }

        /// <summary>Bullet formatting snapshot, or null if unavailable.</summary>
        public BulletSnapshot Bullet { get; set; }

        /// <summary>Runs within this paragraph.</summary>
        public List<RunSnapshot> Runs { get; set; } = new List<RunSnapshot>();
    }

    /// <summary>
    /// Bullet formatting snapshot for a paragraph.
    /// </summary>
    public sealed class BulletSnapshot
    {
        /// <summary>Bullet kind: None, Character, or Numbered.</summary>
        public BulletKind Kind { get; set; }

        /// <summary>Bullet character. Null when Kind is not Character.</summary>
        public string Character { get; set; }

        /// <summary>Bullet font name. May contain placeholders; see <see cref="RunSnapshot.RawFontName"/>.</summary>
        public string FontName { get; set; }

        /// <summary>Bullet size as percentage of surrounding text, or null if using absolute size.</summary>
        public float? SizePercent { get; set; }

        /// <summary>Bullet size in points, or null if using SizePercent.</summary>
        public float? SizePt { get; set; }

        /// <summary>Bullet color, or null if the color property is unavailable.</summary>
        public Color? FontColor { get; set; }

        /// <summary>Numbered-list start value; zero for non-numbered bullets.</summary>
        public int NumberStartAt { get; set; }

        /// <summary>Numbered-list style of numbered bullets.</summary>
        public string NumberStyle { get; set; }
    }

    /// <summary>
    /// Read-only copy of a single run's character formatting.
    /// </summary>
    public sealed class RunSnapshot
    {
        #region --- Text ---

        /// <summary>Run text.</summary>
        public string Text { get; set; }

        #endregion --- Text ---

        #region --- Font attributes ---

        /// <summary>Font name after placeholder resolution (e.g., "+mj-lt" resolved to "Arial").</summary>
        public string FontName { get; set; }

        /// <summary>Raw Font.Name value before placeholder resolution (for diagnostics).</summary>
        public string RawFontName { get; set; }

        /// <summary>Font size in points.</summary>
        public float SizePt { get; set; }

        /// <summary>Bold flag.</summary>
        public bool Bold { get; set; }

        /// <summary>Italic flag.</summary>
        public bool Italic { get; set; }

        /// <summary>Underline flag.</summary>
        public bool Underline { get; set; }

        /// <summary>Strikethrough flag.</summary>
        public bool Strikethrough { get; set; }

        /// <summary>Superscript flag.</summary>
        public bool Superscript { get; set; }

        /// <summary>Subscript flag.</summary>
        public bool Subscript { get; set; }

        #endregion --- Font attributes ---

        #region --- Font color ---

        /// <summary>Font color, or null if the color property is unavailable.</summary>
        public Color? FontColor { get; set; }

        /// <summary>True if the font color is scheme-driven (Font.Color.Type == msoColorTypeScheme).</summary>
        public bool IsFontColorSchemeDriven { get; set; }

        /// <summary>True if the run has text effects.</summary>
        public bool HasTextEffect { get; set; }

        #endregion --- Font color ---

        #region --- Hyperlink ---

        /// <summary>Hyperlink on this run, or null if none.</summary>
        public HyperlinkSnapshot Hyperlink { get; set; }

        #endregion --- Hyperlink ---
    }

    #endregion --- Text frame snapshot ---

    #region --- Fill, Line, Effect snapshots ---

    /// <summary>
    /// Read-only copy of a shape's fill formatting.
    /// </summary>
    public sealed class FillSnapshot
    {
        /// <summary>Fill kind: None (transparent), Solid, Gradient, Pattern, or Picture.</summary>
        public FillKind Kind { get; set; }

        /// <summary>Solid color, or null if Kind is not Solid.</summary>
        public Color? SolidColor { get; set; }

        /// <summary>Fill transparency as 0-1 fraction, or -1 if unavailable.</summary>
        public float Transparency { get; set; }

        /// <summary>True if the solid color came from a scheme color.</summary>
        public bool IsThemeColor { get; set; }

        /// <summary>Display name of the theme slot that matched (e.g., "Accent2"), or null if not a theme color.</summary>
        public string ThemeColorName { get; set; }

        /// <summary>True if the fill uses a gradient.</summary>
        public bool HasGradient { get; set; }

        /// <summary>True if the fill uses a pattern.</summary>
        public bool HasPattern { get; set; }

        /// <summary>True if the fill uses a picture.</summary>
        public bool HasPicture { get; set; }
    }

    /// <summary>
    /// Read-only copy of a shape's line/border formatting.
    /// </summary>
    public sealed class LineSnapshot
    {
        /// <summary>True if the line is visible.</summary>
        public bool Visible { get; set; }

        /// <summary>Line color, or null if not visible.</summary>
        public Color? Color { get; set; }

        /// <summary>Line weight in points.</summary>
        public float WeightPt { get; set; }

        /// <summary>Line transparency as fraction 0-1, or -1 if unavailable.</summary>
        public float Transparency { get; set; }

        /// <summary>Line style (single, double, thick-thin, thin-thick, triple).</summary>
        public LineKind Style { get; set; }

        /// <summary>Dash pattern of the line.</summary>
        public LineDashKind Dash { get; set; }
    }

    /// <summary>
    /// Read-only copy of a shape's effect summary flags.
    /// Only booleans; we enumerate enough to distinguish "has effects" from "none".
    /// </summary>
    public sealed class EffectSnapshot
    {
        /// <summary>True if the shape has a shadow.</summary>
        public bool HasShadow { get; set; }

        /// <summary>True if the shape has a glow effect.</summary>
        public bool HasGlow { get; set; }

        /// <summary>True if the shape has a reflection.</summary>
        public bool HasReflection { get; set; }

        /// <summary>True if the shape has a soft edge.</summary>
        public bool HasSoftEdge { get; set; }

        /// <summary>True if the shape has 3D formatting.</summary>
        public bool HasThreeD { get; set; }

        /// <summary>True if the shape has bevel formatting.</summary>
        public bool HasBevel { get; set; }

        /// <summary>True if any effect is present (OR of all flags above).</summary>
        public bool HasAny
        {
            // This is computed from the flags rather than stored, so it cannot disagree with them.
            // A new effect flag counts toward it only once it is added to this expression.
            get { return HasShadow || HasGlow || HasReflection || HasSoftEdge || HasThreeD || HasBevel; }
        }
    }

    #endregion --- Fill, Line, Effect snapshots ---

    #region --- Picture / Table / Chart snapshots ---

    /// <summary>
    /// Read-only copy of picture-specific formatting.
    /// Populated when ShapeSnapshot.Kind == ShapeKind.Picture.
    /// </summary>
    public sealed class PictureSnapshot
    {
        /// <summary>Horizontal scale as percentage (100 = original width).</summary>
        public float ScaleWidthPercent { get; set; }

        /// <summary>Vertical scale as percentage (100 = original height).</summary>
        public float ScaleHeightPercent { get; set; }

        /// <summary>Left crop in points.</summary>
        public float CropLeftPt { get; set; }

        /// <summary>Top crop in points.</summary>
        public float CropTopPt { get; set; }

        /// <summary>Right crop in points.</summary>
        public float CropRightPt { get; set; }

        /// <summary>Bottom crop in points.</summary>
        public float CropBottomPt { get; set; }

        /// <summary>True if any crop is non-zero.</summary>
        public bool IsCropped { get { return CropLeftPt != 0f || CropTopPt != 0f || CropRightPt != 0f || CropBottomPt != 0f; } }

        /// <summary>True if the picture is linked (external file).</summary>
        public bool IsLinked { get; set; }

        /// <summary>Linked file path, or null if embedded.</summary>
        public string LinkedSource { get; set; }

        /// <summary>True if the picture has recolor applied.</summary>
        public bool HasRecolor { get; set; }

        /// <summary>Picture color type (Automatic, Grayscale, BlackAndWhite).</summary>
        public PictureColorType ColorType { get; set; }

        /// <summary>True if the picture appears stretched/distorted relative to its native aspect ratio.</summary>
        public bool IsDistorted { get; set; }
    }

    /// <summary>
    /// Read-only copy of table-specific formatting.
    /// Populated when ShapeSnapshot.Kind == ShapeKind.Table.
    /// </summary>
    public sealed class TableSnapshot
    {
        /// <summary>Table row count.</summary>
        public int RowCount { get; set; }

        /// <summary>Table column count.</summary>
        public int ColumnCount { get; set; }

        /// <summary>
        /// Per-cell text and fill snapshots.
        /// </summary>
        public List<TableCellSnapshot> Cells { get; set; } = new List<TableCellSnapshot>();
    }

    /// <summary>
    /// Snapshot of a single table cell's text and fill state.
    /// </summary>
    public sealed class TableCellSnapshot
    {
        /// <summary>Row number (1-based).</summary>
        public int Row { get; set; }

        /// <summary>Column number (1-based).</summary>
        public int Column { get; set; }

        /// <summary>Text frame snapshot for this cell.</summary>
        public TextFrameSnapshot TextFrame { get; set; }

        /// <summary>Cell fill snapshot.</summary>
        public FillSnapshot Fill { get; set; }

        /// <summary>Left margin in points.</summary>
        public float MarginLeftPt { get; set; }

        /// <summary>Top margin in points.</summary>
        public float MarginTopPt { get; set; }

        /// <summary>Right margin in points.</summary>
        public float MarginRightPt { get; set; }

        /// <summary>Bottom margin in points.</summary>
        public float MarginBottomPt { get; set; }

        /// <summary>True if the cell is merged and this is the origin cell.</summary>
        public bool IsMergedOrigin { get; set; }

        /// <summary>True if the cell is a merged continuation (child of a merged range).</summary>
        public bool IsMergedChild { get; set; }
    }

    /// <summary>
    /// Read-only copy of chart-specific formatting.
    /// </summary>
    public sealed class ChartSnapshot
    {
        /// <summary>Chart type name (e.g., "xlBarClustered", "xlLine").</summary>
        public string ChartType { get; set; }

        /// <summary>True if the chart has a title.</summary>
        public bool HasTitle { get; set; }

        /// <summary>Chart title text, or null.</summary>
        public string Title { get; set; }

        /// <summary>True if the legend is shown.</summary>
        public bool HasLegend { get; set; }

        /// <summary>True if data labels are shown.</summary>
        public bool HasDataLabels { get; set; }

        /// <summary>Number of series in the chart.</summary>
        public int SeriesCount { get; set; }

        /// <summary>Series fill colors.</summary>
        public List<Color> SeriesColors { get; set; } = new List<Color>();
    }

    #endregion --- Picture / Table / Chart snapshots ---

    #region --- Hyperlink snapshot ---

    /// <summary>
    /// Read-only copy of a hyperlink on a text run.
    /// </summary>
    public sealed class HyperlinkSnapshot
    {
        /// <summary>Displayed address text.</summary>
        public string Address { get; set; }

        /// <summary>Sub-address (slide reference, bookmark).</summary>
        public string SubAddress { get; set; }

        /// <summary>Screen tip shown on hover.</summary>
        public string ScreenTip { get; set; }

        /// <summary>True if this is a link to the product's own site.</summary>
        public bool IsVelrinexLink { get; set; }

        /// <summary>True if the hyperlink has a valid target.</summary>
        public bool IsValid { get; set; }
    }

    #endregion --- Hyperlink snapshot ---
}
