using System;
using Microsoft.Office.Core;

namespace Velrinex.Excel.Ribbon
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelRibbon
    {
        /// <summary>Inserts a chart of the given type over the selected range (sample data when there is none).</summary>
        private void QuickChart(string chartType)
        {
            try { Charts.InsertQuickChart(chartType, SelectedRange); } catch (Exception) { }
        }

        /// <summary>Quick column chart from the selection.</summary>
        public void QuickChart_Column_Click(IRibbonControl control) => QuickChart("column");
        /// <summary>Quick bar chart from the selection.</summary>
        public void QuickChart_Bar_Click(IRibbonControl control) => QuickChart("bar");
        /// <summary>Quick line chart from the selection.</summary>
        public void QuickChart_Line_Click(IRibbonControl control) => QuickChart("line");
        /// <summary>Quick area chart from the selection.</summary>
        public void QuickChart_Area_Click(IRibbonControl control) => QuickChart("area");
        /// <summary>Quick pie chart from the selection.</summary>
        public void QuickChart_Pie_Click(IRibbonControl control) => QuickChart("pie");
        /// <summary>Quick scatter chart from the selection.</summary>
        public void QuickChart_Scatter_Click(IRibbonControl control) => QuickChart("scatter");
        /// <summary>Quick stock chart from the selection.</summary>
        public void QuickChart_Stock_Click(IRibbonControl control) => QuickChart("stock");
        /// <summary>Quick surface chart from the selection.</summary>
        public void QuickChart_Surface_Click(IRibbonControl control) => QuickChart("surface");

        /// <summary>Adds an average/median/custom line to the active chart.</summary>
        public void AddStatisticsLine_Click(IRibbonControl control)
        {
            try { Charts.AddStatisticsLine(App?.ActiveChart); } catch (Exception) { }
        }

        /// <summary>Adds a shaded target band to the active chart.</summary>
        public void AddTargetBand_Click(IRibbonControl control)
        {
            try { Charts.AddTargetBand(App?.ActiveChart); } catch (Exception) { }
        }

        /// <summary>Adds a growth arrow between two points of the active chart.</summary>
        public void AddGrowthArrow_Click(IRibbonControl control)
        {
            try { Charts.AddGrowthArrow(App?.ActiveChart); } catch (Exception) { }
        }

        /// <summary>Runs the smart plot order over the active chart's series.</summary>
        public void SmartPlotOrder_Click(IRibbonControl control)
        {
            try { Charts.SmartPlotOrder(App?.ActiveChart); } catch (Exception) { }
        }

        /// <summary>Opens the data-label mover for the active chart.</summary>
        public void MoveDataLabels_Click(IRibbonControl control)
        {
            try { Charts.MoveDataLabels(App?.ActiveChart); } catch (Exception) { }
        }

        /// <summary>Resizes the active chart to a preset size.</summary>
        private void ChartSize(string sizeName)
        {
            try { Charts.ApplyStandardSize(App?.ActiveChart, sizeName); } catch (Exception) { }
        }

        /// <summary>Small preset size.</summary>
        public void SizeSmall_Click(IRibbonControl control) => ChartSize("small");
        /// <summary>Default preset size.</summary>
        public void SizeDefault_Click(IRibbonControl control) => ChartSize("default");
        /// <summary>Large preset size.</summary>
        public void SizeLarge_Click(IRibbonControl control) => ChartSize("large");
        /// <summary>Presentation preset size.</summary>
        public void SizePresentation_Click(IRibbonControl control) => ChartSize("presentation");

        /// <summary>
        /// The chart to size to the selected cells: a selected chart frame is not a range, so the
        /// chart on the selection's sheet nearest to the selected range (overlapping it first).
        /// </summary>
        private static Excel.Chart ChartNearSelection()
        {
            var sel = SelectedRange;
            if (sel == null) return null;
            double left = sel.Left, top = sel.Top, right = left + sel.Width, bottom = top + sel.Height;
            Excel.ChartObject nearest = null;
            double best = double.MaxValue;
            foreach (Excel.ChartObject co in sel.Worksheet.ChartObjects())
            {
                double dx = Math.Max(0, Math.Max(co.Left - right, left - (co.Left + co.Width)));
                double dy = Math.Max(0, Math.Max(co.Top - bottom, top - (co.Top + co.Height)));
                double distance = dx * dx + dy * dy;
                if (distance < best) { best = distance; nearest = co; }
            }
            return nearest?.Chart;
        }

        /// <summary>Matches the width of the chart near the selection to the selected range.</summary>
        public void SizeMatchWidth_Click(IRibbonControl control)
        {
            try { Charts.MatchSizeToSelection(ChartNearSelection(), true); } catch (Exception) { }
        }

        /// <summary>Matches the height of the chart near the selection to the selected range.</summary>
        public void SizeMatchHeight_Click(IRibbonControl control)
        {
            try { Charts.MatchSizeToSelection(ChartNearSelection(), false); } catch (Exception) { }
        }
    }
}
