// Stand-in for the Office object model (host code, not project code): the chart and shape members of Worksheet and Application.
using System.Linq;
using Microsoft.Office;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        private Shapes _shapes;

        /// <summary>The shapes of the sheet, embedded charts included.</summary>
        public Shapes Shapes
        {
            get
            {
                if (_shapes == null)
                {
                    _shapes = new Shapes();
                    _shapes.Relink(null, this);
                }
                return _shapes;
            }
        }

        internal void SetShapes(Shapes shapes)
        {
            _shapes = shapes;
            _shapes.Relink(null, this);
        }

        /// <summary>The embedded charts (a collection), or one of them by 1-based index or name.</summary>
        public dynamic ChartObjects(object Index = null)
        {
            var all = new ChartObjects(this);
            return A1.IsMissing(Index) ? (object)all : all.Item(Index);
        }

        /// <summary>A copied chart is pasted as a new chart, a picture as a picture shape, at the destination cell.</summary>
        partial void PasteObjectPart(Range destination, ref bool done)
        {
            double left = ColumnLeft(destination.First.C1), top = RowTop(destination.First.R1);
            if (ChartClipboard.Copied is Chart copied)
            {
                var shape = Shapes.Add(MsoShapeType.msoChart, "Chart", left, top, copied.Width, copied.Height);
                shape.EmbeddedChart = ChartDocument.Clone(copied);
                shape.EmbeddedChart.Host = shape.ChartObject;
                shape.EmbeddedChart.Relink();
                done = true;
            }
            else if (StandInClipboard.Kind == ClipboardKind.Picture || StandInClipboard.Kind == ClipboardKind.Object)
            {
                var image = StandInClipboard.Picture;
                Shapes.Add(MsoShapeType.msoPicture, "Picture", left, top, image?.Width ?? 100, image?.Height ?? 100);
                done = true;
            }
        }
    }

    public partial class Application
    {
        /// <summary>The chart of the selected chart object or chart area, else null.</summary>
        public Chart ActiveChart
        {
            get
            {
                switch (_selection)
                {
                    case ChartObject co: return co.Chart;
                    case ChartArea area: return area.Chart;
                    case Chart chart: return chart;
                    default: return null;
                }
            }
        }

        /// <summary>Drops the selection when it is this chart.</summary>
        internal void DeselectChart(Chart chart)
        {
            if (ActiveChart == chart) _selection = null;
        }
    }
}
