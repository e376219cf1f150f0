// Stand-in for the Office object model (host code, not project code): the shared shape enumerations.
namespace Microsoft.Office.Core
{
    /// <summary>Shape kinds.</summary>
    public enum MsoShapeType
    {
        msoShapeTypeMixed = -2,
        msoAutoShape = 1,
        msoCallout = 2,
        msoChart = 3,
        msoComment = 4,
        msoFreeform = 5,
        msoGroup = 6,
        msoEmbeddedOLEObject = 7,
        msoFormControl = 8,
        msoLine = 9,
        msoLinkedOLEObject = 10,
        msoLinkedPicture = 11,
        msoOLEControlObject = 12,
        msoPicture = 13,
        msoPlaceholder = 14,
        msoTextEffect = 15,
        msoMedia = 16,
        msoTextBox = 17,
        msoTable = 19,
        msoInk = 22,
        msoInkComment = 23,
        msoSmartArt = 24
    }

    /// <summary>AutoShape geometries.</summary>
    public enum MsoAutoShapeType
    {
        /// <summary>
        /// Only four geometries are listed here. Office defines many more AutoShape types, such as
        /// msoShapeIsoscelesTriangle.
        /// </summary>
        msoShapeMixed = -2,
        msoShapeRectangle = 1,
        msoShapeRoundedRectangle = 5,
        msoShapeOval = 9
    }

    /// <summary>Line dash styles.</summary>
    public enum MsoLineDashStyle
    {
        msoLineDashStyleMixed = -2,
        msoLineSolid = 1,
        msoLineSquareDot = 2,
        msoLineRoundDot = 3,
        msoLineDash = 4,
        msoLineDashDot = 5,
        msoLineDashDotDot = 6,
        msoLineLongDash = 7,
        msoLineLongDashDot = 8
    }

    /// <summary>Arrowhead styles.</summary>
    public enum MsoArrowheadStyle
    {
        msoArrowheadStyleMixed = -2,
        msoArrowheadNone = 1,
        msoArrowheadTriangle = 2,
        msoArrowheadOpen = 3,
        msoArrowheadStealth = 4,
        msoArrowheadDiamond = 5,
        msoArrowheadOval = 6
    }

    /// <summary>Arrowhead lengths.</summary>
    public enum MsoArrowheadLength
    {
        msoArrowheadLengthMixed = -2,
        msoArrowheadShort = 1,
        msoArrowheadLengthMedium = 2,
        msoArrowheadLong = 3
    }

    /// <summary>Arrowhead widths.</summary>
    public enum MsoArrowheadWidth
    {
        msoArrowheadWidthMixed = -2,
        msoArrowheadNarrow = 1,
        msoArrowheadWidthMedium = 2,
        msoArrowheadWide = 3
    }

    /// <summary>Text box orientations.</summary>
    public enum MsoTextOrientation
    {
        msoTextOrientationHorizontal = 1,
        msoTextOrientationUpward = 2,
        msoTextOrientationDownward = 3,
        msoTextOrientationVertical = 5
    }

    /// <summary>The text of a text frame (Office's shared text range, only its text here).</summary>
    public class TextRange2
    {
        private readonly System.Func<string> _get;
        private readonly System.Action<string> _set;

        internal TextRange2(System.Func<string> get, System.Action<string> set)
        {
            _get = get;
            _set = set;
        }

        /// <summary>The text of the frame.</summary>
        public string Text
        {
            // Only the text is kept. Office's TextRange2 also exposes Font, ParagraphFormat and
            // Characters, which this stub lacks.
            get => _get() ?? "";
            set => _set?.Invoke(value);
        }
    }
}
