// Stand-in for the Office object model (host code, not project code): the chart enumerations.
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Chart types, with the documented numeric values.</summary>
    public enum XlChartType
    {
        /// <summary>
        /// Only part of Excel's chart types is named here; Excel has many more (3-D, cone, radar,
        /// bubble and others), so Enum.Parse on any other name fails.
        /// </summary>
        xlArea = 1,
        xlLine = 4,
        xlPie = 5,
        xlColumnClustered = 51,
        xlColumnStacked = 52,
        xlColumnStacked100 = 53,
        xlBarClustered = 57,
        xlBarStacked = 58,
        xlBarStacked100 = 59,
        xlLineStacked = 63,
        xlLineStacked100 = 64,
        xlLineMarkers = 65,
        xlLineMarkersStacked = 66,
        xlXYScatterSmooth = 72,
        xlXYScatterSmoothNoMarkers = 73,
        xlXYScatterLines = 74,
        xlXYScatterLinesNoMarkers = 75,
        xlAreaStacked = 76,
        xlAreaStacked100 = 77,
        xlSurface = 83,
        xlStockHLC = 88,
        xlStockOHLC = 89,
        xlDoughnut = -4120,
        xlXYScatter = -4169
    }

    /// <summary>Axis kinds.</summary>
    public enum XlAxisType
    {
        xlCategory = 1,
        xlValue = 2,
        xlSeriesAxis = 3
    }

    /// <summary>Primary or secondary axis group.</summary>
    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2
    }

    /// <summary>Tick mark placement.</summary>
    public enum XlTickMark
    {
        xlTickMarkInside = 2,
        xlTickMarkOutside = 3,
        xlTickMarkCross = 4,
        xlTickMarkNone = -4142
    }

    /// <summary>Tick label placement.</summary>
    public enum XlTickLabelPosition
    {
        xlTickLabelPositionNextToAxis = 4,
        xlTickLabelPositionHigh = -4127,
        xlTickLabelPositionLow = -4134,
        xlTickLabelPositionNone = -4142
    }

    /// <summary>Tick label orientation.</summary>
    public enum XlTickLabelOrientation
    {
        xlTickLabelOrientationAutomatic = -4105,
        xlTickLabelOrientationHorizontal = -4128,
        xlTickLabelOrientationVertical = -4166,
        xlTickLabelOrientationDownward = -4170,
        xlTickLabelOrientationUpward = -4171
    }

    /// <summary>Data label placement.</summary>
    public enum XlDataLabelPosition
    {
        /// <summary>
        /// Excel also has xlLabelPositionMixed and xlLabelPositionCustom, which this stub lacks.
        /// </summary>
        xlLabelPositionAbove = 0,
        xlLabelPositionBelow = 1,
        xlLabelPositionOutsideEnd = 2,
        xlLabelPositionInsideEnd = 3,
        xlLabelPositionInsideBase = 4,
        xlLabelPositionBestFit = 5,
        xlLabelPositionCenter = -4108,
        xlLabelPositionLeft = -4131,
        xlLabelPositionRight = -4152
    }

    /// <summary>Legend placement.</summary>
    public enum XlLegendPosition
    {
        xlLegendPositionCorner = 2,
        xlLegendPositionBottom = -4107,
        xlLegendPositionLeft = -4131,
        xlLegendPositionRight = -4152,
        xlLegendPositionTop = -4160
    }

    /// <summary>Series marker styles.</summary>
    public enum XlMarkerStyle
    {
        /// <summary>
        /// Excel also has styles such as xlMarkerStyleX, xlMarkerStyleStar and xlMarkerStylePlus,
        /// which are absent here.
        /// </summary>
        xlMarkerStyleSquare = 1,
        xlMarkerStyleDiamond = 2,
        xlMarkerStyleTriangle = 3,
        xlMarkerStyleCircle = 8,
        xlMarkerStyleAutomatic = -4105,
        xlMarkerStyleNone = -4142
    }

    /// <summary>Picture format for CopyPicture.</summary>
    public enum XlCopyPictureFormat
    {
        xlBitmap = 2,
        xlPicture = -4147
    }

    /// <summary>Picture appearance for CopyPicture.</summary>
    public enum XlPictureAppearance
    {
        xlScreen = 1,
        xlPrinter = 2
    }
}
