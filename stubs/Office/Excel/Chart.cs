// Stand-in for the Office object model (host code, not project code): an embedded chart and its parts, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The chart members reached through the _Chart interface.</summary>
    public interface _Chart
    {
        /// <summary>Puts a picture of the chart on the clipboard.</summary>
        void CopyPicture(XlPictureAppearance Appearance = XlPictureAppearance.xlScreen,
            XlCopyPictureFormat Format = XlCopyPictureFormat.xlPicture, XlPictureAppearance Size = XlPictureAppearance.xlPrinter);
    }

    /// <summary>A chart: series, axes, title, legend, chart and plot area, and shapes drawn on it.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public partial class Chart : _Chart
    {
        internal ChartObject Host;

        [JsonProperty("ChartType")] internal XlChartType ChartTypeValue = XlChartType.xlColumnClustered;
        [JsonProperty("Series")] internal List<Series> SeriesList = new List<Series>();
        [JsonProperty("HasTitle")] private bool _hasTitle;
        [JsonProperty("Title")] private ChartTitle _title = new ChartTitle();
        [JsonProperty("HasLegend")] private bool _hasLegend = true;
        [JsonProperty("Legend")] private Legend _legend = new Legend();
        [JsonProperty("Axes")] private List<Axis> _axes = new List<Axis>();
        [JsonProperty("Groups")] private List<ChartGroup> _groups = new List<ChartGroup>();
        [JsonProperty("Shapes")] private Shapes _shapes;

        /// <summary>The whole chart's area.</summary>
        [JsonProperty]
        public ChartArea ChartArea { get; private set; } = new ChartArea();

        /// <summary>The area inside the axes.</summary>
        [JsonProperty]
        public PlotArea PlotArea { get; private set; } = new PlotArea();

        internal Chart()
        {
            Relink();
        }

        /// <summary>Sets the back references after creation or loading.</summary>
        internal void Relink()
        {
            foreach (var s in SeriesList) s.Chart = this;
            foreach (var a in _axes) a.Chart = this;
            ChartArea.Chart = this;
            PlotArea.Chart = this;
            _legend.Chart = this;
            if (_shapes == null) _shapes = new Shapes();
            _shapes.Relink(this, null);
        }

        internal double Width => Host?.Width ?? 480;
        internal double Height => Host?.Height ?? 290;

        /// <summary>The ChartObject holding an embedded chart.</summary>
        public dynamic Parent => Host;

        /// <summary>"Sheet1 Chart 1" for an embedded chart.</summary>
        public string Name => Host == null ? "Chart" : Host.Sheet.Name + " " + Host.Name;

        /// <summary>The chart type; setting it sets every series' type.</summary>
        public XlChartType ChartType
        {
            get => ChartTypeValue;
            set
            {
                ChartTypeValue = value;
                foreach (var s in SeriesList) s.ChartType = value;
            }
        }

        /// <summary>Whether the chart shows a title.</summary>
        public bool HasTitle
        {
            get => _hasTitle;
            set => _hasTitle = value;
        }

        /// <summary>The title (only while HasTitle).</summary>
        public ChartTitle ChartTitle => _hasTitle ? _title : throw new COMException("Unable to get the ChartTitle property of the Chart class");

        /// <summary>Whether the chart shows a legend.</summary>
        public bool HasLegend
        {
            get => _hasLegend;
            set => _hasLegend = value;
        }

        /// <summary>The legend (only while HasLegend).</summary>
        public Legend Legend => _hasLegend ? _legend : throw new COMException("Unable to get the Legend property of the Chart class");

        /// <summary>Shapes drawn on the chart.</summary>
        public Shapes Shapes => _shapes;

        /// <summary>The series collection, or with an index (1-based or name) one series.</summary>
        public dynamic SeriesCollection(object Index = null)
        {
            var all = new SeriesCollection(this);
            return A1.IsMissing(Index) ? (object)all : all.Item(Index);
        }

        /// <summary>The axes, or with a type one axis of the group.</summary>
        public dynamic Axes(object Type = null, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary)
        {
            if (IsPie) throw new COMException("Unable to get the Axes property of the Chart class");
            if (A1.IsMissing(Type)) return new Axes(this);
            var type = (XlAxisType)Convert.ToInt32(Type, CultureInfo.InvariantCulture);
            if (AxisGroup == XlAxisGroup.xlSecondary && SeriesList.All(s => s.AxisGroup != XlAxisGroup.xlSecondary))
                throw new COMException("Unable to get the Axes property of the Chart class");
            var axis = _axes.FirstOrDefault(a => a.Type == type && a.AxisGroup == AxisGroup);
            if (axis == null)
            {
                axis = new Axis(type, AxisGroup) { Chart = this };
                _axes.Add(axis);
            }
            return axis;
        }

        internal void RemoveAxis(Axis axis) => _axes.Remove(axis);

        /// <summary>The chart groups (one per series type and axis group), or one group by 1-based index.</summary>
        public dynamic ChartGroups(object Index = null)
        {
            var keys = SeriesList.Select(GroupKey).Distinct().ToList();
            if (keys.Count == 0) keys.Add(ChartTypeValue + "|" + XlAxisGroup.xlPrimary);
            var groups = keys.Select(k =>
            {
                var g = _groups.FirstOrDefault(x => x.Key == k);
                if (g == null) _groups.Add(g = new ChartGroup { Key = k });
                return g;
            }).ToList();
            var all = new ChartGroups(groups);
            return A1.IsMissing(Index) ? (object)all : all.Item(Convert.ToInt32(Index, CultureInfo.InvariantCulture));
        }

        private static string GroupKey(Series s) => s.ChartType + "|" + s.AxisGroup;

        private bool IsPie => ChartTypeValue == XlChartType.xlPie || ChartTypeValue == XlChartType.xlDoughnut;

        /// <summary>
        /// Replaces the series with those of a range, as Excel lays them out: series in columns when the
        /// range has at least as many rows as columns; a first row / first column of text (or a blank
        /// top-left cell) gives the series names / categories.
        /// </summary>
        public void SetSourceData(Range Source, object PlotBy = null)
        {
            int rows = Source.Rows.Count, cols = Source.Columns.Count;
            object raw = Source.Value2;
            object[,] grid = raw as object[,];
            object Cell(int r, int c) => grid != null ? grid[grid.GetLowerBound(0) + r - 1, grid.GetLowerBound(1) + c - 1] : raw;
            bool IsNumber(object v) => v is double || v is int || v is decimal || v is DateTime || v is bool;
            bool IsText(object v) => v is string t && t.Length > 0;

            bool blankCorner = rows > 1 && cols > 1 && (Cell(1, 1) == null || "".Equals(Cell(1, 1)));
            bool colLabels = blankCorner || (cols > 1 && rows > 1
                && Enumerable.Range(2, rows - 1).All(r => !IsNumber(Cell(r, 1)))
                && Enumerable.Range(2, rows - 1).Any(r => IsText(Cell(r, 1))));
            int firstCol = colLabels ? 2 : 1;
            bool rowLabels = blankCorner || (rows > 1
                && Enumerable.Range(firstCol, cols - firstCol + 1).All(c => !IsNumber(Cell(1, c)))
                && Enumerable.Range(firstCol, cols - firstCol + 1).Any(c => IsText(Cell(1, c))));
            int firstRow = rowLabels ? 2 : 1;
            bool byColumns = A1.IsMissing(PlotBy) ? rows >= cols : Convert.ToInt32(PlotBy, CultureInfo.InvariantCulture) == 2;

            string sheet = Source.Worksheet.Name;
            int r0 = Source.Row, c0 = Source.Column;
            string Ref(int r1, int c1, int r2, int c2) => ChartRefs.Reference(sheet, new Rect(r0 + r1 - 1, c0 + c1 - 1, r0 + r2 - 1, c0 + c2 - 1));

            SeriesList.Clear();
            if (byColumns)
            {
                for (int c = firstCol; c <= cols; c++)
                {
                    var s = new Series { Chart = this };
                    s.Bind(rowLabels ? Ref(1, c, 1, c) : null, rowLabels ? Cell(1, c) : null,
                        colLabels && firstRow <= rows ? Ref(firstRow, 1, rows, 1) : null,
                        colLabels ? Enumerable.Range(firstRow, rows - firstRow + 1).Select(r => Cell(r, 1)).ToArray() : null,
                        Ref(firstRow, c, rows, c), Enumerable.Range(firstRow, rows - firstRow + 1).Select(r => Cell(r, c)).ToArray());
                    SeriesList.Add(s);
                }
            }
            else
            {
                for (int r = firstRow; r <= rows; r++)
                {
                    var s = new Series { Chart = this };
                    s.Bind(colLabels ? Ref(r, 1, r, 1) : null, colLabels ? Cell(r, 1) : null,
                        rowLabels && firstCol <= cols ? Ref(1, firstCol, 1, cols) : null,
                        rowLabels ? Enumerable.Range(firstCol, cols - firstCol + 1).Select(c => Cell(1, c)).ToArray() : null,
                        Ref(r, firstCol, r, cols), Enumerable.Range(firstCol, cols - firstCol + 1).Select(c => Cell(r, c)).ToArray());
                    SeriesList.Add(s);
                }
            }
            foreach (var s in SeriesList) s.ChartType = ChartTypeValue;
        }

        /// <summary>Puts a blank picture of the chart's size on the clipboard.</summary>
        public void CopyPicture(XlPictureAppearance Appearance = XlPictureAppearance.xlScreen,
            XlCopyPictureFormat Format = XlCopyPictureFormat.xlPicture, XlPictureAppearance Size = XlPictureAppearance.xlPrinter)
        {
            ChartClipboard.CopyPicture(Width, Height, this);
        }

        /// <summary>Leaves the chart (drops it as the active chart).</summary>
        public void Deselect()
        {
            Host?.Sheet?.Application?.DeselectChart(this);
        }
    }

    /// <summary>The chart's whole area.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ChartArea
    {
        internal Chart Chart;

        /// <summary>Default font of the chart's text.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Fill and border.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Copies the chart to the clipboard.</summary>
        public void Copy()
        {
            ChartClipboard.CopyChart(Chart);
        }
    }

    /// <summary>The area inside the axes; its inside geometry follows the chart size, title and legend.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlotArea
    {
        internal Chart Chart;

        /// <summary>Fill and border.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Left of the inner plot, in points from the chart's left edge.</summary>
        public double InsideLeft => 36;

        /// <summary>Top of the inner plot, below the title if any.</summary>
        public double InsideTop => Chart != null && Chart.HasTitle ? 34 : 12;

        /// <summary>Width of the inner plot.</summary>
        public double InsideWidth => Math.Max(0, (Chart?.Width ?? 480) - InsideLeft - 12);

        /// <summary>Height of the inner plot, above the axis labels and a bottom legend.</summary>
        public double InsideHeight
        {
            get
            {
                double bottom = 24 + (Chart != null && Chart.HasLegend && Chart.Legend.Position == XlLegendPosition.xlLegendPositionBottom ? 20 : 0);
                return Math.Max(0, (Chart?.Height ?? 290) - InsideTop - bottom);
            }
        }
    }

    /// <summary>The chart title.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ChartTitle
    {
        /// <summary>Title text.</summary>
        [JsonProperty]
        public string Text { get; set; } = "Chart Title";

        /// <summary>Title font.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Title box fill and border.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();
    }

    /// <summary>The chart legend; its entries follow the series.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Legend
    {
        internal Chart Chart;

        /// <summary>Legend font.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Legend box fill and border.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Placement.</summary>
        [JsonProperty]
        public XlLegendPosition Position { get; set; } = XlLegendPosition.xlLegendPositionRight;

        /// <summary>The entries (one per series not deleted from the legend), or one entry by 1-based index.</summary>
        public dynamic LegendEntries(object Index = null)
        {
            var entries = new LegendEntries(Chart.SeriesList.Where(s => !s.LegendEntryDeleted).Select(s => new LegendEntry(s)).ToList());
            return A1.IsMissing(Index) ? (object)entries : entries.Item(Convert.ToInt32(Index, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The legend entries.</summary>
    public class LegendEntries : OneBasedList<LegendEntry>
    {
        internal LegendEntries(List<LegendEntry> items) : base(items, "LegendEntries")
        {
        }
    }

    /// <summary>The legend entry of one series.</summary>
    public class LegendEntry
    {
        private readonly Series _series;

        internal LegendEntry(Series series)
        {
            _series = series;
            _series.LegendFormat.TextSource = () => _series.Name;
        }

        /// <summary>Entry format; its text is the series name.</summary>
        public ChartFormat Format => _series.LegendFormat;

        /// <summary>Removes the entry from the legend (the series stays).</summary>
        public void Delete()
        {
            _series.LegendEntryDeleted = true;
        }
    }

    /// <summary>The series of one type on one axis group, with their spacing.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ChartGroup
    {
        [JsonProperty("Key")] internal string Key;

        /// <summary>Space between categories, percent of a bar's width.</summary>
        [JsonProperty]
        public int GapWidth { get; set; } = 150;

        /// <summary>Overlap of bars in a category, percent (negative leaves a gap).</summary>
        [JsonProperty]
        public int Overlap { get; set; }
    }

    /// <summary>The chart groups.</summary>
    public class ChartGroups : OneBasedList<ChartGroup>
    {
        internal ChartGroups(List<ChartGroup> items) : base(items, "ChartGroups")
        {
        }
    }

    /// <summary>The axes of a chart.</summary>
    public class Axes : IEnumerable
    {
        private readonly Chart _chart;

        internal Axes(Chart chart)
        {
            _chart = chart;
        }

        /// <summary>Number of axes in use.</summary>
        public int Count => Items().Count;

        /// <summary>One axis.</summary>
        public Axis Item(XlAxisType Type, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary) => (Axis)_chart.Axes(Type, AxisGroup);

        /// <summary>Enumerates the axes in use.</summary>
        public IEnumerator GetEnumerator() => Items().GetEnumerator();

        private List<Axis> Items()
        {
            var list = new List<Axis>();
            foreach (XlAxisGroup g in _chart.SeriesList.Select(s => s.AxisGroup).DefaultIfEmpty(XlAxisGroup.xlPrimary).Distinct().OrderBy(g => g))
            {
                list.Add(Item(XlAxisType.xlCategory, g));
                list.Add(Item(XlAxisType.xlValue, g));
            }
            return list;
        }
    }

    /// <summary>One axis: scale (automatic from the data until set), ticks, labels, line.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Axis
    {
        internal Chart Chart;

        [JsonProperty("Minimum")] private double? _minimum;
        [JsonProperty("Maximum")] private double? _maximum;

        [JsonConstructor]
        internal Axis(XlAxisType type, XlAxisGroup axisGroup)
        {
            Type = type;
            AxisGroup = axisGroup;
            HasMajorGridlines = type == XlAxisType.xlValue && axisGroup == XlAxisGroup.xlPrimary;
        }

        /// <summary>Category or value axis.</summary>
        [JsonProperty]
        public XlAxisType Type { get; private set; }

        /// <summary>Primary or secondary.</summary>
        [JsonProperty]
        public XlAxisGroup AxisGroup { get; private set; }

        /// <summary>The axis line.</summary>
        [JsonProperty]
        public Border Border { get; private set; } = ChartFonts.NewBorder();

        /// <summary>Major gridlines shown.</summary>
        [JsonProperty]
        public bool HasMajorGridlines { get; set; }

        /// <summary>Minor gridlines shown.</summary>
        [JsonProperty]
        public bool HasMinorGridlines { get; set; }

        /// <summary>Axis title shown.</summary>
        [JsonProperty]
        public bool HasTitle { get; set; }

        /// <summary>Major tick marks.</summary>
        [JsonProperty]
        public XlTickMark MajorTickMark { get; set; } = XlTickMark.xlTickMarkOutside;

        /// <summary>Minor tick marks.</summary>
        [JsonProperty]
        public XlTickMark MinorTickMark { get; set; } = XlTickMark.xlTickMarkNone;

        /// <summary>Where the tick labels sit.</summary>
        [JsonProperty]
        public XlTickLabelPosition TickLabelPosition { get; set; } = XlTickLabelPosition.xlTickLabelPositionNextToAxis;

        /// <summary>The tick labels.</summary>
        [JsonProperty]
        public TickLabels TickLabels { get; private set; } = new TickLabels();

        /// <summary>Lowest value shown; automatic from the data until set.</summary>
        public double MinimumScale
        {
            get => _minimum ?? AutoScale().Item1;
            set => _minimum = value;
        }

        /// <summary>Highest value shown; automatic from the data until set.</summary>
        public double MaximumScale
        {
            get => _maximum ?? AutoScale().Item2;
            set => _maximum = value;
        }

        /// <summary>Removes the axis from the chart.</summary>
        public void Delete()
        {
            Chart?.RemoveAxis(this);
        }

        /// <summary>
        /// Excel-like automatic scale: from zero (or the negative minimum) to the data maximum rounded up to
        /// a step of 1, 2 or 5 times a power of ten (about five steps). Stacked series add up per point.
        /// </summary>
        private Tuple<double, double> AutoScale()
        {
            var values = new List<double>();
            if (Chart != null)
            {
                var series = Chart.SeriesList.Where(s => s.AxisGroup == AxisGroup).ToList();
                var stacked = new Dictionary<int, double>();
                foreach (var s in series)
                {
                    bool isStacked = s.ChartType.ToString().Contains("Stacked");
                    object[] data = Type == XlAxisType.xlValue ? (object[])s.Values : (object[])s.XValues;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (!(data[i] is double d)) continue;
                        if (isStacked && Type == XlAxisType.xlValue)
                            stacked[i] = (stacked.TryGetValue(i, out var sum) ? sum : 0) + d;
                        else
                            values.Add(d);
                    }
                }
                values.AddRange(stacked.Values);
            }
            double min = Math.Min(0, values.DefaultIfEmpty(0).Min());
            double max = Math.Max(0, values.DefaultIfEmpty(0).Max());
            if (max == min) max = min + 1;
            double raw = (max - min) / 5;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = new[] { 1.0, 2.0, 5.0, 10.0 }.Select(m => m * pow).First(x => x >= raw);
            return Tuple.Create(Math.Floor(min / step) * step, Math.Ceiling(max / step) * step);
        }
    }

    /// <summary>The tick labels of an axis.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TickLabels
    {
        /// <summary>Label font.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Number format of the labels.</summary>
        [JsonProperty]
        public string NumberFormat { get; set; } = "General";

        /// <summary>Text direction.</summary>
        [JsonProperty]
        public XlTickLabelOrientation Orientation { get; set; } = XlTickLabelOrientation.xlTickLabelOrientationAutomatic;
    }
}
