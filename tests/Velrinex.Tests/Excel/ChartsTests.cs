/*
 * Exercises the add-in's chart ribbon handlers: quick charts built from a selection, statistics
 * lines and target bands on the active chart, and size presets. Tests fill a small Month/Sales
 * table and chart it. They then select either a chart object or cells, which decides which chart a
 * handler works on. Handlers that open dialogs run inside ModalDialogs, whose callback answers
 * each form, and its Shown list tells whether a dialog appeared.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Velrinex.Tests
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ChartsTests
    {
        // Month/Sales table in A1:B5 (header row, four months).
        private static void FillSales(ExcelAddInHost host)
        {
            var ws = host.Sheet;
            ws.Range["A1"].Value = "Month";
            ws.Range["B1"].Value = "Sales";
            string[] months = { "Jan", "Feb", "Mar", "Apr" };
            // The sales average is (10+20+30+60)/4 = 120/4 = 30, which the statistics-line test
            // expects on its label.
            double[] sales = { 10, 20, 30, 60 };
            for (int i = 0; i < 4; i++)
            {
                ws.Range["A" + (i + 2)].Value = months[i];
                ws.Range["B" + (i + 2)].Value = sales[i];
            }
        }

        /// <summary>
        /// ChartObjects takes a one-based index.
        /// </summary>
        private static Excel.ChartObject Chart(ExcelAddInHost host, int index) => (Excel.ChartObject)host.Sheet.ChartObjects(index);

        /// <summary>
        /// Clicks the form's own OK button so its OK handling runs, then returns null instead of a
        /// DialogResult.
        /// </summary>
        private static DialogResult? PressOk(Form form)
        {
            form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            return null;
        }

        [Fact]
        public void J18_QuickChart_ChartsTheSelectionWithItsHeaderBelowIt()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                var range = host.Select("A1:B5");
                // The column quick chart is expected to take the header cell as the series name
                // and the four numbers as its values.
                host.AddIn.QuickChart_Column_Click(null);

                Assert.Equal(1, host.Sheet.ChartObjects().Count);
                var co = Chart(host, 1);
                Assert.Equal(Excel.XlChartType.xlColumnClustered, co.Chart.ChartType);
                Assert.Equal(1, co.Chart.SeriesCollection().Count);
                Excel.Series series = co.Chart.SeriesCollection(1);
                Assert.Equal("Sales", series.Name);
                Assert.Equal(new object[] { 10.0, 20.0, 30.0, 60.0 }, ((System.Array)series.Values).Cast<object>().ToArray());
                // The chart's top is expected 12 points below the selection's bottom edge. For
                // example, a range with top 0 and height 75 would put the chart at 87.
                Assert.Equal((double)range.Top + (double)range.Height + 12, co.Top);
            }
        }

        [Fact]
        public void QuickChart_WithAChartSelected_ChartsSampleData()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Column_Click(null);
                // Selecting the chart makes it the active chart, so the pie quick chart has no
                // cell range to chart.
                Chart(host, 1).Select();

                host.AddIn.QuickChart_Pie_Click(null);

                Assert.Equal(2, host.Sheet.ChartObjects().Count);
                var pie = Chart(host, 2).Chart;
                Assert.Equal(Excel.XlChartType.xlPie, pie.ChartType);
                Assert.Equal("Sales", pie.SeriesCollection(1).Name);
                Assert.Equal(4, pie.SeriesCollection(1).Points().Count);
                // The pie is expected to chart sample data written to the sheet, with May in A6,
                // and to have four points.
                Assert.Equal("May", host.Sheet.Range["A6"].Value);
            }
        }

        [Fact]
        public void J19_StatisticsLine_DrawsTheAverageOnTheActiveChart()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Line_Click(null);
                var chart = Chart(host, 1).Chart;
                Chart(host, 1).Select();

                using (var dialogs = new ModalDialogs(PressOk))
                    host.AddIn.AddStatisticsLine_Click(null);

                var line = chart.Shapes.Item("VelrinexStatLine");
                var axis = (Excel.Axis)chart.Axes(Excel.XlAxisType.xlValue, Excel.XlAxisGroup.xlPrimary);
                var plot = chart.PlotArea;
                // Converts the value 30 to a point position measured down from the plot area's
                // inside top. On an axis from 0 to 70, 30/70 ≈ 0.429, so the line sits 1 - 0.429 =
                // 0.571 of the inside height below InsideTop.
                double expected = plot.InsideTop + plot.InsideHeight * (1 - (30 - axis.MinimumScale) / (axis.MaximumScale - axis.MinimumScale));
                // The last argument compares to three decimal places.
                Assert.Equal(expected, line.Top, 3);
                Assert.Equal("Avg: 30", chart.Shapes.Item("VelrinexStatLabel").TextFrame.Characters().Text);
            }
        }

        [Fact]
        public void ChartTools_WithNoChartSelectedOrCancelled_DoNothing()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Column_Click(null);
                var chart = Chart(host, 1).Chart;
                // With a cell selected there is no active chart. The three tools are expected to
                // open no dialog and leave the chart unchanged, including its 480-point
                // quick-chart width.
                host.Select("D1");

                using (var dialogs = new ModalDialogs(PressOk))
                {
                    host.AddIn.AddStatisticsLine_Click(null);
                    host.AddIn.AddTargetBand_Click(null);
                    host.AddIn.SizeLarge_Click(null);
                    Assert.Empty(dialogs.Shown);
                }
                Assert.Equal(0, chart.Shapes.Count);
                Assert.Equal(1, chart.SeriesCollection().Count);
                Assert.Equal(480, Chart(host, 1).Width);

                Chart(host, 1).Select();
                using (var dialogs = new ModalDialogs(f => DialogResult.Cancel))
                {
                    host.AddIn.AddStatisticsLine_Click(null);
                    host.AddIn.AddTargetBand_Click(null);
                    // With the chart selected, each tool opens one dialog, and cancelling them
                    // must still leave the chart without shapes or extra series.
                    Assert.Equal(2, dialogs.Shown.Count);
                }
                Assert.Equal(0, chart.Shapes.Count);
                Assert.Equal(1, chart.SeriesCollection().Count);
            }
        }

        [Fact]
        public void J20_SizePreset_ResizesTheActiveChart()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Column_Click(null);
                Chart(host, 1).Select();

                // The large preset is expected to size the chart to 720 by 440.
                host.AddIn.SizeLarge_Click(null);

                Assert.Equal(720, Chart(host, 1).Width);
                Assert.Equal(440, Chart(host, 1).Height);
            }
        }

        [Fact]
        public void SizeMatch_WithTwoCharts_SizesOnlyTheChartNearTheSelection()
        {
            using (var host = new ExcelAddInHost())
            {
                FillSales(host);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Column_Click(null);
                host.Select("A1:B5");
                host.AddIn.QuickChart_Bar_Click(null);
                var near = Chart(host, 2);
                var far = Chart(host, 1);
                // Moving the first chart far down leaves the second chart as the one nearest the
                // A20:C24 selection.
                far.Top = 2000;
                var cells = host.Select("A20:C24");

                host.AddIn.SizeMatchWidth_Click(null);
                host.AddIn.SizeMatchHeight_Click(null);

                // The near chart takes the selection's width and height, while the far chart keeps
                // the 480 by 290 quick-chart size.
                Assert.Equal((double)cells.Width, near.Width);
                Assert.Equal((double)cells.Height, near.Height);
                Assert.Equal(480, far.Width);
                Assert.Equal(290, far.Height);
            }
        }
    }
}
