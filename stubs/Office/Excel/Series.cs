// Stand-in for the Office object model (host code, not project code): chart series, their points and data labels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// One series of a chart. Name, values and categories are kept either as a reference to cells
    /// ("Sheet1!$B$2:$B$6", read again on each access, as Excel does) or as literal arrays.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Series
    {
        internal Chart Chart;

        [JsonProperty("Name")] private string _name;
        [JsonProperty("NameRef")] private string _nameRef;
        [JsonProperty("ValuesRef")] private string _valuesRef;
        [JsonProperty("Values")] private object[] _values = new object[0];
        [JsonProperty("XValuesRef")] private string _xRef;
        [JsonProperty("XValues")] private object[] _xValues;
        [JsonProperty("ChartType")] private XlChartType? _chartType;
        [JsonProperty("AxisGroup")] private XlAxisGroup _axisGroup = XlAxisGroup.xlPrimary;
        [JsonProperty("DataLabels")] private DataLabels _dataLabels;
        [JsonProperty("Points")] private List<Point> _points = new List<Point>();
        [JsonProperty("LegendEntryDeleted")] internal bool LegendEntryDeleted;
        [JsonProperty("LegendFormat")] internal ChartFormat LegendFormat = new ChartFormat();

        /// <summary>Fill and line of the series.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Marker fill colour.</summary>
        [JsonProperty]
        public int MarkerBackgroundColor { get; set; }

        /// <summary>Marker outline colour.</summary>
        [JsonProperty]
        public int MarkerForegroundColor { get; set; }

        /// <summary>Marker size in points (2 to 72).</summary>
        [JsonProperty]
        public int MarkerSize { get; set; } = 5;

        /// <summary>Marker shape.</summary>
        [JsonProperty]
        public XlMarkerStyle MarkerStyle { get; set; } = XlMarkerStyle.xlMarkerStyleAutomatic;

        /// <summary>Whether a line series is smoothed.</summary>
        [JsonProperty]
        public bool Smooth { get; set; }

        internal Series()
        {
        }

        /// <summary>The series name: the referenced cell's text, the name given, or "SeriesN".</summary>
        public string Name
        {
            get
            {
                if (_nameRef != null)
                {
                    var cells = ChartRefs.Read(Chart, _nameRef);
                    if (cells != null) _name = cells.Length > 0 ? Convert.ToString(cells[0], CultureInfo.CurrentCulture) : "";
                }
                return _name ?? "Series" + (Chart == null ? 1 : Chart.SeriesList.IndexOf(this) + 1);
            }
            set
            {
                if (value != null && value.StartsWith("=") && value.Contains("!"))
                {
                    _nameRef = value.Substring(1);
                }
                else
                {
                    _nameRef = null;
                    _name = value;
                }
            }
        }

        /// <summary>Sets the series from cell references and the values read from them (SetSourceData).</summary>
        internal void Bind(string nameRef, object name, string xRef, object[] xValues, string valuesRef, object[] values)
        {
            _nameRef = nameRef;
            _name = name == null ? null : Convert.ToString(name, CultureInfo.CurrentCulture);
            _xRef = xRef;
            _xValues = xValues == null ? null : ChartRefs.Flatten(xValues);
            _valuesRef = valuesRef;
            _values = ChartRefs.Flatten(values);
        }

        /// <summary>The values, as an object array; set from a Range, an array or a "=Sheet!ref" string.</summary>
        public dynamic Values
        {
            get
            {
                if (_valuesRef != null) _values = ChartRefs.Read(Chart, _valuesRef) ?? _values;
                return (object[])_values.Clone();
            }
            set => Assign((object)value, ref _valuesRef, ref _values);
        }

        /// <summary>The categories; without any, Excel numbers the points 1, 2, ...</summary>
        public dynamic XValues
        {
            get
            {
                if (_xRef != null) _xValues = ChartRefs.Read(Chart, _xRef) ?? _xValues;
                if (_xValues != null) return (object[])_xValues.Clone();
                int n = ((object[])Values).Length;
                return Enumerable.Range(1, n).Select(i => (object)(double)i).ToArray();
            }
            set => Assign((object)value, ref _xRef, ref _xValues);
        }

        /// <summary>=SERIES(name, categories, values, plot order), as Excel writes it.</summary>
        public string Formula
        {
            get
            {
                string name = _nameRef ?? (_name == null ? "" : "\"" + _name.Replace("\"", "\"\"") + "\"");
                string x = _xRef ?? (_xValues == null ? "" : ChartRefs.Literal(_xValues));
                string v = _valuesRef ?? ChartRefs.Literal(_values);
                return "=SERIES(" + name + "," + x + "," + v + "," + PlotOrder.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>The series' own type; the chart's type until one is set.</summary>
        public XlChartType ChartType
        {
            get => _chartType ?? (Chart?.ChartTypeValue ?? XlChartType.xlColumnClustered);
            set => _chartType = value;
        }

        /// <summary>The axis group the series is plotted on.</summary>
        public XlAxisGroup AxisGroup
        {
            get => _axisGroup;
            set => _axisGroup = value;
        }

        /// <summary>1-based position among the series of the same axis group; setting it moves the series.</summary>
        public int PlotOrder
        {
            get
            {
                if (Chart == null) return 1;
                return Chart.SeriesList.Where(s => s._axisGroup == _axisGroup).ToList().IndexOf(this) + 1;
            }
            set
            {
                if (Chart == null) return;
                var group = Chart.SeriesList.Where(s => s._axisGroup == _axisGroup).ToList();
                if (value < 1 || value > group.Count) throw new COMException("Unable to set the PlotOrder property of the Series class");
                var target = group[value - 1];
                if (target == this) return;
                Chart.SeriesList.Remove(this);
                int at = Chart.SeriesList.IndexOf(target);
                Chart.SeriesList.Insert(value > group.IndexOf(this) + 1 ? at + 1 : at, this);
            }
        }

        /// <summary>Whether the series shows data labels; turning them on shows the values.</summary>
        public bool HasDataLabels
        {
            get => _dataLabels != null;
            set
            {
                if (value && _dataLabels == null) _dataLabels = new DataLabels { ShowValue = true };
                if (!value)
                {
                    _dataLabels = null;
                    foreach (var p in _points) p.HasDataLabel = false;
                }
            }
        }

        /// <summary>The series' labels, or with an index the label of that point.</summary>
        public dynamic DataLabels(object Index = null)
        {
            if (!A1.IsMissing(Index)) return ((Point)Points(Index)).DataLabel;
            if (_dataLabels == null) throw new COMException("Unable to get the DataLabels property of the Series class");
            return _dataLabels;
        }

        /// <summary>The points, or with an index (1-based) one point.</summary>
        public dynamic Points(object Index = null)
        {
            int count = ((object[])Values).Length;
            while (_points.Count < count) _points.Add(new Point());
            var points = new Points(_points.Take(count).ToList());
            return A1.IsMissing(Index) ? (object)points : points.Item(Convert.ToInt32(Index, CultureInfo.InvariantCulture));
        }

        private void Assign(object value, ref string reference, ref object[] values)
        {
            if (value is Range range)
            {
                reference = ChartRefs.Reference(range);
                values = ChartRefs.Flatten(range.Value2);
            }
            else if (value is string text && text.StartsWith("=") && text.Contains("!"))
            {
                reference = text.Substring(1);
                values = ChartRefs.Read(Chart, reference) ?? new object[0];
            }
            else if (value is Array array)
            {
                reference = null;
                values = ChartRefs.Flatten(array);
            }
            else
            {
                reference = null;
                values = value == null ? null : new[] { ChartRefs.Normalize(value) };
            }
        }
    }

    /// <summary>The series of a chart.</summary>
    public class SeriesCollection : IEnumerable
    {
        private readonly Chart _chart;

        internal SeriesCollection(Chart chart)
        {
            _chart = chart;
        }

        /// <summary>Number of series.</summary>
        public int Count => _chart.SeriesList.Count;

        /// <summary>A series by 1-based index or name.</summary>
        public Series Item(object Index)
        {
            if (Index is string name)
            {
                return _chart.SeriesList.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new COMException("Unable to get the Item property of the SeriesCollection class");
            }
            int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
            if (i < 1 || i > _chart.SeriesList.Count) throw new COMException("Unable to get the Item property of the SeriesCollection class");
            return _chart.SeriesList[i - 1];
        }

        /// <summary>Adds an empty series.</summary>
        public Series NewSeries()
        {
            var s = new Series { Chart = _chart };
            _chart.SeriesList.Add(s);
            return s;
        }

        /// <summary>Enumerates the series.</summary>
        public IEnumerator GetEnumerator() => _chart.SeriesList.ToList().GetEnumerator();
    }

    /// <summary>One data point of a series.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Point
    {
        [JsonProperty("DataLabel")] private DataLabel _dataLabel;

        /// <summary>Fill and line of the point.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Whether the point shows its own label.</summary>
        public bool HasDataLabel
        {
            get => _dataLabel != null;
            set => _dataLabel = value ? (_dataLabel ?? new DataLabel { ShowValue = true }) : null;
        }

        /// <summary>The point's label (turned on when read).</summary>
        public DataLabel DataLabel => _dataLabel ?? (_dataLabel = new DataLabel { ShowValue = true });
    }

    /// <summary>The points of a series.</summary>
    public class Points : OneBasedList<Point>
    {
        internal Points(List<Point> items) : base(items, "Points")
        {
        }
    }

    /// <summary>Label settings shared by a series' data labels.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DataLabels
    {
        /// <summary>Label font.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Label box fill and line.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Number format of the values.</summary>
        [JsonProperty]
        public string NumberFormat { get; set; } = "General";

        /// <summary>Placement.</summary>
        [JsonProperty]
        public XlDataLabelPosition Position { get; set; } = XlDataLabelPosition.xlLabelPositionBestFit;

        /// <summary>Text between the label parts.</summary>
        [JsonProperty]
        public dynamic Separator { get; set; } = ",";

        /// <summary>Shows the category.</summary>
        [JsonProperty]
        public bool ShowCategoryName { get; set; }

        /// <summary>Shows the share of the whole (pie charts).</summary>
        [JsonProperty]
        public bool ShowPercentage { get; set; }

        /// <summary>Shows the series name.</summary>
        [JsonProperty]
        public bool ShowSeriesName { get; set; }

        /// <summary>Shows the value.</summary>
        [JsonProperty]
        public bool ShowValue { get; set; }
    }

    /// <summary>The label of one point.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DataLabel
    {
        /// <summary>Label text given by the code.</summary>
        [JsonProperty]
        public string Caption { get; set; } = "";

        /// <summary>Label font.</summary>
        [JsonProperty]
        public Font Font { get; private set; } = ChartFonts.New();

        /// <summary>Label box fill, line and shape.</summary>
        [JsonProperty]
        public ChartFormat Format { get; private set; } = new ChartFormat();

        /// <summary>Placement.</summary>
        [JsonProperty]
        public XlDataLabelPosition Position { get; set; } = XlDataLabelPosition.xlLabelPositionBestFit;

        /// <summary>Shows the category.</summary>
        [JsonProperty]
        public bool ShowCategoryName { get; set; }

        /// <summary>Shows the series name.</summary>
        [JsonProperty]
        public bool ShowSeriesName { get; set; }

        /// <summary>Shows the value.</summary>
        [JsonProperty]
        public bool ShowValue { get; set; }

        /// <summary>Left edge in points within the chart area.</summary>
        [JsonProperty]
        public double Left { get; set; }

        /// <summary>Top edge in points within the chart area.</summary>
        [JsonProperty]
        public double Top { get; set; }
    }
}
