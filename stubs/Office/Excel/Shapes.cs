// Stand-in for the Office object model (host code, not project code): shapes on a sheet or chart, and embedded charts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Newtonsoft.Json;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The shapes of a worksheet (embedded charts included) or of a chart.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Shapes : IEnumerable
    {
        [JsonProperty("Shapes")] internal List<Shape> Items = new List<Shape>();
        [JsonProperty("LastId")] private int _lastId;

        internal Worksheet Sheet;
        internal Chart OwnerChart;

        /// <summary>Sets the back references after creation or loading.</summary>
        internal void Relink(Chart chart, Worksheet sheet)
        {
            OwnerChart = chart;
            Sheet = sheet;
            foreach (var s in Items)
            {
                s.Owner = this;
                if (s.EmbeddedChart != null)
                {
                    s.EmbeddedChart.Host = s.ChartObject;
                    s.EmbeddedChart.Relink();
                }
            }
        }

        /// <summary>The sheet or chart the shapes are on.</summary>
        public dynamic Parent => (object)OwnerChart ?? Sheet;

        /// <summary>Number of shapes.</summary>
        public int Count => Items.Count;

        /// <summary>A shape by 1-based index or name.</summary>
        public Shape Item(object Index)
        {
            if (Index is string name)
            {
                return Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new COMException("The item with the specified name wasn't found.");
            }
            int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
            if (i < 1 || i > Items.Count) throw new COMException("The index into the specified collection is out of bounds.");
            return Items[i - 1];
        }

        /// <summary>Enumerates the shapes.</summary>
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        /// <summary>Draws a straight line from (BeginX, BeginY) to (EndX, EndY).</summary>
        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            var s = Add(MsoShapeType.msoLine, "Straight Connector", Math.Min(BeginX, EndX), Math.Min(BeginY, EndY),
                Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY));
            s.Fill.Visible = MsoTriState.msoFalse;
            return s;
        }

        /// <summary>Adds an empty text box.</summary>
        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            var s = Add(MsoShapeType.msoTextBox, "TextBox", Left, Top, Width, Height);
            s.Orientation = Orientation;
            return s;
        }

        /// <summary>Adds a shape named "Kind N" with the next id.</summary>
        internal Shape Add(MsoShapeType type, string kind, double left, double top, double width, double height)
        {
            string name;
            do
            {
                name = kind + " " + (++_lastId).ToString(CultureInfo.InvariantCulture);
            }
            while (Items.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)));
            var s = new Shape
            {
                Owner = this,
                Type = type,
                Name = name,
                LeftValue = left,
                TopValue = top,
                WidthValue = width,
                HeightValue = height
            };
            Items.Add(s);
            return s;
        }
    }

    /// <summary>One shape: name, type, geometry, text, fill, line, alternative text; an embedded chart for msoChart.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Shape
    {
        internal Shapes Owner;
        private ChartObject _chartObject;

        [JsonProperty("Left")] internal double LeftValue;
        [JsonProperty("Top")] internal double TopValue;
        [JsonProperty("Width")] internal double WidthValue;
        [JsonProperty("Height")] internal double HeightValue;
        [JsonProperty("Text")] internal string Text = "";
        [JsonProperty("Orientation")] internal MsoTextOrientation Orientation = MsoTextOrientation.msoTextOrientationHorizontal;
        [JsonProperty("Chart")] internal Chart EmbeddedChart;
        [JsonProperty("RoundedCorners")] internal bool RoundedCorners;
        [JsonProperty("Font")] internal Font TextFont = ChartFonts.New();

        /// <summary>The shape's name.</summary>
        [JsonProperty]
        public string Name { get; set; }

        /// <summary>The kind of shape.</summary>
        [JsonProperty]
        public MsoShapeType Type { get; internal set; }

        /// <summary>Description read by screen readers.</summary>
        [JsonProperty]
        public string AlternativeText { get; set; } = "";

        /// <summary>The fill.</summary>
        [JsonProperty]
        public FillFormat Fill { get; private set; } = new FillFormat();

        /// <summary>The outline.</summary>
        [JsonProperty]
        public LineFormat Line { get; private set; } = new LineFormat();

        /// <summary>Left edge in points.</summary>
        public float Left
        {
            get => (float)LeftValue;
            set => LeftValue = value;
        }

        /// <summary>Top edge in points.</summary>
        public float Top
        {
            get => (float)TopValue;
            set => TopValue = value;
        }

        /// <summary>Width in points.</summary>
        public float Width
        {
            get => (float)WidthValue;
            set => WidthValue = value;
        }

        /// <summary>Height in points.</summary>
        public float Height
        {
            get => (float)HeightValue;
            set => HeightValue = value;
        }

        /// <summary>The text frame.</summary>
        public TextFrame TextFrame => new TextFrame(this);

        /// <summary>The text frame (newer form).</summary>
        public TextFrame2 TextFrame2 => new TextFrame2(() => Text, t => Text = t ?? "");

        /// <summary>The cell under the shape's top-left corner (shapes on a worksheet only).</summary>
        public Range TopLeftCell
        {
            get
            {
                var sheet = Owner?.Sheet ?? throw new COMException("Unable to get the TopLeftCell property of the Shape class");
                int c = 1, r = 1;
                while (c < A1.MaxCols && sheet.ColumnLeft(c + 1) <= LeftValue) c++;
                while (r < A1.MaxRows && sheet.RowTop(r + 1) <= TopValue) r++;
                return new Range(sheet, new Rect(r, c, r, c));
            }
        }

        /// <summary>Removes the shape.</summary>
        public void Delete()
        {
            Owner?.Items.Remove(this);
            if (EmbeddedChart != null) Owner?.Sheet?.Application?.DeselectChart(EmbeddedChart);
        }

        internal ChartObject ChartObject => EmbeddedChart == null ? null : (_chartObject ?? (_chartObject = new ChartObject(this)));
    }

    /// <summary>The text of a shape, in the older form.</summary>
    public class TextFrame
    {
        private readonly Shape _shape;

        internal TextFrame(Shape shape)
        {
            _shape = shape;
        }

        /// <summary>Whether the frame grows to fit its text.</summary>
        public bool AutoSize { get; set; }

        /// <summary>The text, or part of it (Start from 1), with its font.</summary>
        public dynamic Characters(object Start = null, object Length = null)
            => new ShapeCharacters(_shape, A1.IsMissing(Start) ? 1 : Convert.ToInt32(Start, CultureInfo.InvariantCulture),
                A1.IsMissing(Length) ? -1 : Convert.ToInt32(Length, CultureInfo.InvariantCulture));
    }

    /// <summary>The characters of a shape's text (Excel's Characters over a text frame).</summary>
    public class ShapeCharacters
    {
        private readonly Shape _shape;
        private readonly int _start, _length;

        internal ShapeCharacters(Shape shape, int start, int length)
        {
            _shape = shape;
            _start = start;
            _length = length;
        }

        /// <summary>The shape's text font.</summary>
        public Font Font => _shape.TextFont;

        /// <summary>The characters; setting replaces them.</summary>
        public string Text
        {
            get
            {
                string t = _shape.Text;
                int s = Math.Max(0, Math.Min(t.Length, _start - 1));
                return _length < 0 ? t.Substring(s) : t.Substring(s, Math.Max(0, Math.Min(_length, t.Length - s)));
            }
            set
            {
                string t = _shape.Text;
                int s = Math.Max(0, Math.Min(t.Length, _start - 1));
                int n = _length < 0 ? t.Length - s : Math.Max(0, Math.Min(_length, t.Length - s));
                _shape.Text = t.Substring(0, s) + (value ?? "") + t.Substring(s + n);
            }
        }
    }

    /// <summary>An embedded chart on a worksheet: the chart's frame.</summary>
    public class ChartObject
    {
        private readonly Shape _shape;

        internal ChartObject(Shape shape)
        {
            _shape = shape;
        }

        internal Worksheet Sheet => _shape.Owner?.Sheet;

        /// <summary>The chart.</summary>
        public Chart Chart => _shape.EmbeddedChart;

        /// <summary>The worksheet.</summary>
        public dynamic Parent => Sheet;

        /// <summary>The frame's name ("Chart 1").</summary>
        public string Name
        {
            get => _shape.Name;
            set => _shape.Name = value;
        }

        /// <summary>Left edge in points.</summary>
        public double Left
        {
            get => _shape.LeftValue;
            set => _shape.LeftValue = value;
        }

        /// <summary>Top edge in points.</summary>
        public double Top
        {
            get => _shape.TopValue;
            set => _shape.TopValue = value;
        }

        /// <summary>Width in points.</summary>
        public double Width
        {
            get => _shape.WidthValue;
            set => _shape.WidthValue = value;
        }

        /// <summary>Height in points.</summary>
        public double Height
        {
            get => _shape.HeightValue;
            set => _shape.HeightValue = value;
        }

        /// <summary>Whether the frame has rounded corners.</summary>
        public bool RoundedCorners
        {
            get => _shape.RoundedCorners;
            set => _shape.RoundedCorners = value;
        }

        /// <summary>The cell under the frame's top-left corner.</summary>
        public Range TopLeftCell => _shape.TopLeftCell;

        /// <summary>Selects the frame; its chart becomes the active chart.</summary>
        public dynamic Select(object Replace = null)
        {
            Sheet?.Application?.SelectObject(this);
            return true;
        }

        /// <summary>Activates the chart (the chart area becomes the selection).</summary>
        public dynamic Activate()
        {
            Sheet?.Application?.SelectObject(Chart.ChartArea);
            return true;
        }

        /// <summary>Copies the chart to the clipboard.</summary>
        public dynamic Copy()
        {
            ChartClipboard.CopyChart(Chart);
            return true;
        }

        /// <summary>Puts a blank picture of the chart's size on the clipboard.</summary>
        public dynamic CopyPicture(XlPictureAppearance Appearance = XlPictureAppearance.xlScreen, XlCopyPictureFormat Format = XlCopyPictureFormat.xlPicture)
        {
            ChartClipboard.CopyPicture(Width, Height, this);
            return true;
        }

        /// <summary>Removes the chart.</summary>
        public dynamic Delete()
        {
            _shape.Delete();
            return true;
        }
    }

    /// <summary>The embedded charts of a worksheet.</summary>
    public class ChartObjects : IEnumerable
    {
        private readonly Worksheet _sheet;

        internal ChartObjects(Worksheet sheet)
        {
            _sheet = sheet;
        }

        private List<ChartObject> Items() => _sheet.Shapes.Items.Where(s => s.EmbeddedChart != null).Select(s => s.ChartObject).ToList();

        /// <summary>The worksheet.</summary>
        public dynamic Parent => _sheet;

        /// <summary>Number of charts.</summary>
        public int Count => Items().Count;

        /// <summary>A chart by 1-based index or name.</summary>
        public ChartObject Item(object Index)
        {
            var items = Items();
            if (Index is string name)
            {
                return items.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new COMException("Unable to get the ChartObjects property of the Worksheet class");
            }
            int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
            if (i < 1 || i > items.Count) throw new COMException("Unable to get the ChartObjects property of the Worksheet class");
            return items[i - 1];
        }

        /// <summary>Adds an empty chart at the given place and size (points).</summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            var shape = _sheet.Shapes.Add(MsoShapeType.msoChart, "Chart", Left, Top, Width, Height);
            shape.EmbeddedChart = new Chart();
            shape.EmbeddedChart.Host = shape.ChartObject;
            return shape.ChartObject;
        }

        /// <summary>Removes every chart.</summary>
        public dynamic Delete()
        {
            foreach (var o in Items()) o.Delete();
            return true;
        }

        /// <summary>Enumerates the charts.</summary>
        public IEnumerator GetEnumerator() => Items().GetEnumerator();
    }
}
