// Stand-in for the Office object model (host code, not project code): helpers of the chart model
// (series references, chart fonts, chart clipboard).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Series references ("'My sheet'!$B$2:$B$6") and value arrays.</summary>
    internal static class ChartRefs
    {
        /// <summary>The sheet-qualified absolute reference of a range's first area.</summary>
        public static string Reference(Range range) => Reference(range.Worksheet.Name, range.First);

        public static string Reference(string sheet, Rect area) => A1.QuoteSheet(sheet) + "!" + A1.Area(area, true, true);

        /// <summary>Reads the cells a reference names, in the chart's workbook; null when it cannot be resolved.</summary>
        public static object[] Read(Chart chart, string reference)
        {
            try
            {
                var home = chart?.Host?.Sheet;
                if (home == null) return null;
                string address = A1.SplitSheet(reference, out string sheetName);
                Worksheet sheet = sheetName == null ? home
                    : home.Workbook?.SheetList.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                if (sheet == null || !A1.TryParseArea(address, out Rect area)) return null;
                return Flatten(new Range(sheet, area).Value2);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The values of an array (any rank, row by row) or of one value, numbers as double.</summary>
        public static object[] Flatten(object value)
        {
            if (value is Array array)
            {
                var list = new List<object>();
                foreach (var v in array) list.Add(Normalize(v));
                return list.ToArray();
            }
            return new[] { Normalize(value) };
        }

        public static object Normalize(object v)
        {
            switch (v)
            {
                case int _:
                case long _:
                case short _:
                case float _:
                case decimal _:
                    return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                default:
                    return v;
            }
        }

        /// <summary>An array constant as a series formula writes it: {1,2,"a"}.</summary>
        public static string Literal(IEnumerable<object> values)
        {
            return "{" + string.Join(",", values.Select(v =>
                v is string s ? "\"" + s.Replace("\"", "\"\"") + "\""
                : v is double d ? d.ToString("R", CultureInfo.InvariantCulture)
                : Convert.ToString(v, CultureInfo.InvariantCulture))) + "}";
        }
    }

    /// <summary>Fonts and borders of chart elements (not tied to cells).</summary>
    internal static class ChartFonts
    {
        public static Font New() => new Font();

        public static Border NewBorder()
        {
            var border = new Border();
            border.LineStyle = (int)XlLineStyle.xlContinuous;
            return border;
        }
    }

    /// <summary>What chart copies put on the stand-in clipboard.</summary>
    internal static class ChartClipboard
    {
        /// <summary>A blank picture of the given size in points.</summary>
        public static void CopyPicture(double width, double height, object source)
        {
            StandInClipboard.SetPicture(StandInClipboard.BlankImage((int)Math.Max(1, width), (int)Math.Max(1, height)), source);
        }

        /// <summary>The chart itself (as its ChartObject when embedded), with a blank picture for pastes that take only an image.</summary>
        public static void CopyChart(Chart chart)
        {
            StandInClipboard.SetObject((object)chart.Host ?? chart,
                StandInClipboard.BlankImage((int)Math.Max(1, chart.Width), (int)Math.Max(1, chart.Height)));
        }

        /// <summary>The chart on the clipboard, or null.</summary>
        public static Chart Copied
            => StandInClipboard.Kind != ClipboardKind.Object ? null
                : StandInClipboard.Source is ChartObject co ? co.Chart : StandInClipboard.Source as Chart;
    }

    /// <summary>A chart collection read by 1-based index (Points, LegendEntries, ChartGroups).</summary>
    public abstract class OneBasedList<T> : IEnumerable
    {
        private readonly List<T> _items;
        private readonly string _className;

        internal OneBasedList(List<T> items, string className)
        {
            _items = items;
            _className = className;
        }

        /// <summary>Number of items.</summary>
        public int Count => _items.Count;

        /// <summary>An item by 1-based index.</summary>
        public T Item(int Index)
        {
            if (Index < 1 || Index > _items.Count) throw new System.Runtime.InteropServices.COMException("Unable to get the Item property of the " + _className + " class");
            return _items[Index - 1];
        }

        /// <summary>Enumerates the items.</summary>
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
