// Stand-in for the Office object model (host code, not project code): fill, line, colour and text-frame formats
// of charts and shapes, kept in memory.
using Microsoft.Office.Core;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A colour as an OLE (BGR) integer.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ColorFormat
    {
        /// <summary>The colour, red in the low byte.</summary>
        [JsonProperty]
        public int RGB { get; set; }
    }

    /// <summary>The fill of a chart element or shape.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FillFormat
    {
        /// <summary>The fill colour.</summary>
        [JsonProperty]
        public ColorFormat ForeColor { get; private set; } = new ColorFormat { RGB = 0xFFFFFF };

        /// <summary>0 (opaque) to 1 (clear).</summary>
        [JsonProperty]
        public float Transparency { get; set; }

        /// <summary>Whether the fill is drawn.</summary>
        [JsonProperty]
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;

        /// <summary>Makes the fill a plain colour (and visible).</summary>
        public void Solid()
        {
            Visible = MsoTriState.msoTrue;
        }
    }

    /// <summary>The outline of a chart element or shape.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class LineFormat
    {
        /// <summary>The line colour.</summary>
        [JsonProperty]
        public ColorFormat ForeColor { get; private set; } = new ColorFormat();

        /// <summary>Whether the line is drawn.</summary>
        [JsonProperty]
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;

        /// <summary>Width in points.</summary>
        [JsonProperty]
        public float Weight { get; set; } = 0.75f;

        /// <summary>Dash pattern.</summary>
        [JsonProperty]
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;

        /// <summary>Arrowhead at the start.</summary>
        [JsonProperty]
        public MsoArrowheadStyle BeginArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;

        /// <summary>Arrowhead at the end.</summary>
        [JsonProperty]
        public MsoArrowheadStyle EndArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;

        /// <summary>Length of the end arrowhead.</summary>
        [JsonProperty]
        public MsoArrowheadLength EndArrowheadLength { get; set; } = MsoArrowheadLength.msoArrowheadLengthMedium;

        /// <summary>Width of the end arrowhead.</summary>
        [JsonProperty]
        public MsoArrowheadWidth EndArrowheadWidth { get; set; } = MsoArrowheadWidth.msoArrowheadWidthMedium;
    }

    /// <summary>The text of a shape, chart element or legend entry, as Office's newer text frame.</summary>
    public class TextFrame2
    {
        private readonly System.Func<string> _get;

        internal TextFrame2(System.Func<string> get, System.Action<string> set)
        {
            _get = get;
            TextRange = new TextRange2(get, set);
        }

        /// <summary>msoTrue when the frame holds text.</summary>
        public MsoTriState HasText => string.IsNullOrEmpty(_get()) ? MsoTriState.msoFalse : MsoTriState.msoTrue;

        /// <summary>The frame's text.</summary>
        public TextRange2 TextRange { get; }
    }

    /// <summary>Fill, line and shape of a chart element.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ChartFormat
    {
        /// <summary>Gives the element's text to TextFrame2 (null: the element has none).</summary>
        internal System.Func<string> TextSource;

        /// <summary>The fill.</summary>
        [JsonProperty]
        public FillFormat Fill { get; private set; } = new FillFormat();

        /// <summary>The outline.</summary>
        [JsonProperty]
        public LineFormat Line { get; private set; } = new LineFormat();

        /// <summary>The outline geometry (data labels).</summary>
        [JsonProperty]
        public MsoAutoShapeType AutoShapeType { get; set; } = MsoAutoShapeType.msoShapeRectangle;

        /// <summary>The element's text.</summary>
        public TextFrame2 TextFrame2 => new TextFrame2(() => TextSource?.Invoke() ?? "", null);
    }
}
