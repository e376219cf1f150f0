/*
 * Builds and restyles Excel charts through the Office interop object model, acting on whatever
 * workbook, sheet and selection are active in the host application. InsertQuickChart picks a
 * range, adds an embedded chart and hands it to ApplyProfessionalFormatting. That method runs the
 * chart-area, title, axis, series, data-label and legend steps in turn, each wrapped so a failing
 * property leaves the rest of the styling in place. Other public entry points act on an existing
 * chart: recoloring from the add-in's current palette, resizing the hosting ChartObject, and
 * adding a statistics line, a target band or growth arrows through modal dialogs. Growth arrows
 * write their point coordinates to a helper worksheet and plot them as XY series on the secondary
 * axis. The only state that changes between calls is the color offset used by CycleChartColor.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic; 
using System.Text.RegularExpressions; // For parsing series references

namespace Velrinex.Excel.Services
{
 
    /// <summary>
    /// One instance can serve many charts; apart from the palette offset, each call reads what it
    /// needs from the chart or from Excel at the moment it runs.
    /// </summary>
    public class ChartService

    {
        /// <summary>
        /// Every worksheet, selection, workbook and application setting the service touches is
        /// reached through this instance, so each call acts on whatever is active in it when the
        /// call runs.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        
        // ***  Hardcoded formatting values (not profile-driven) ***
        private const string ChartFontName = "Arial";
        private const string AxisLineHex = "#BFBFBF";    // light gray axis lines & tick labels
        private const string TextBlackHex = "#000000";    // black axis labels / titles
        
        // Rotating start position used when cycling palette colors across a chart
        private int _chartColorOffset;
        
        /// <summary>
        /// Built-in series palette used by FormatChartSeries and FormatPieSlices; entry (i - 1) % 7
        /// colors series or slice i, so the eighth series or slice starts again at the first entry.
        /// ApplyPaletteToChart and CycleChartColor use the add-in's user palette instead of this
        /// one.
        /// </summary>
        private static readonly string[] ChartSeriesColors =
        {
            "#203864", // Navy
            "#9BC2E6", // Light Blue
            "#2F5597", // Mid Navy
            "#BDD7EE", // Pale Blue
            "#2F75B5", // Steel Blue
            "#999999", // Medium Gray
            "#FE7E4E", // Orange
        };
        
        public ChartService(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            // A null application fails here at construction rather than at the first chart call.
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
        }
        

        // Method to insert a quick chart (for example, based on a selected data range and chart type).
        public void InsertQuickChart(string chartType, Microsoft.Office.Interop.Excel.Range dataRange)
        {
            // Exceptions raised while building the chart reach the caller; only the positioning
            // step below swallows its own errors.
            try
            {
                // Get the active worksheet
                Worksheet worksheet = (Worksheet)_excelApp.ActiveSheet;
                
                // IMPORTANT: If no data range is provided, check if user has selected a range in Excel
                if (dataRange == null)
                {
                    // Get the user's current selection from Excel
                    dataRange = _excelApp.Selection as Range;
                }
                
                // If still no valid range, create sample data
                if (dataRange == null || dataRange.Areas.Count == 0)
                {
                    // If no data range is provided, create sample data starting at A1
                    CreateSampleData(worksheet);
                    // Reached when no range was passed and the current selection is not a cell
                    // range, for example when a shape is selected and the cast yields null.
                    // CreateSampleData writes its header and month rows into columns A and B of
                    // the active sheet, replacing whatever those cells held, and the chart is then
                    // built from A1:B5.
                    dataRange = worksheet.Range["A1:B5"]; // Basic range with header + 4 data points with 2 columns
                }
                
                // Get the chart type from the string
                XlChartType xlChartType = GetChartType(chartType);

                // Calculate position coordinates
                double chartLeft = 100; // Default position (relative to the worksheet)
                double chartTop = 100;  // Default position (relative to the worksheet)
                
                // Position the chart just below the data range, one row of spacing (12 points)
                try
                {
                    // The left edge aligns with the range, and the top sits 12 points below the
                    // range's bottom edge. For a range with Top 15 and Height 60, the chart starts
                    // at 87 points. Any failure reading these COM properties keeps the 100, 100
                    // fallback.
                    chartLeft = Convert.ToDouble(dataRange.Left);
                    chartTop = Convert.ToDouble(dataRange.Top) + Convert.ToDouble(dataRange.Height) + 12;
                }
                catch { /* Keep default position */ }
                
                // Create a new chart on the worksheet at the calculated position
                dynamic chartObjects = worksheet.ChartObjects();
                // Width 480 and height 290 points, the same as the default size in
                // ApplyStandardSize. The chart objects are handled through dynamic binding, so
                // member calls on them are resolved at run time.
                dynamic chartObject = chartObjects.Add(chartLeft, chartTop, 480, 290);
                dynamic chart = chartObject.Chart;
                
                // Set the chart source data using the actual range provided or created sample data
                chart.SetSourceData(dataRange);
                // The type is applied after SetSourceData, so it acts on the series already
                // created from the range.
                chart.ChartType = xlChartType;
                
                // The raw chartType string, not the mapped enum, drives formatting. An
                // unrecognized name is charted as clustered column but styled by the default
                // branches of the formatting methods.
                ApplyProfessionalFormatting(chart, chartType, dataRange);
            }
            catch (Exception)
            {
                throw;
            }
        }
        

        // Apply professional formatting to the chart, handling series labeling etc.
        public void ApplyProfessionalFormatting(Microsoft.Office.Interop.Excel.Chart chart, string chartType, Microsoft.Office.Interop.Excel.Range dataRange)
        {
            // A null chart does nothing. A null chartType is treated as column for every type
            // check below.
            if (chart == null) return;
            
            string type = chartType?.ToLower() ?? "column";
            // The number format is read once from the source cells. It is reused for the
            // value-axis tick labels and for column and bar data labels, so the chart shows values
            // the way the sheet does.
            string sourceFmt = GetSourceNumberFormat(dataRange);
            
            
            // Ensure crisp rectangular corners. Setting RoundedCorners = false on the hosting
            // ChartObject tells Excel to stop drawing rounded corners around the embedded chart.
            try
            {
                // Only embedded charts have a ChartObject parent. For a chart sheet the pattern
                // match fails and the step is skipped.
                if (chart.Parent is Microsoft.Office.Interop.Excel.ChartObject host) host.RoundedCorners = false;
            }
            catch { /* Sheet charts have no host to set */ }
            
            
            // 1. Chart area: clean white background, no border, Arial 9
            FormatChartArea(chart);
            // Runs after FormatChartArea, so the title's 12-point bold font is the last font set
            // on the title.
            FormatChartTitle(chart);
            
            // 2. Value axis: light-gray axis line + black labels, no major gridlines (pie and surface charts have no such axes)
            if (type != "pie" && type != "surface")
            {
                // Each axis is styled by FormatChartAxes. A chart type that lacks one of the two
                // axes has that half skipped by its own catch.
                FormatChartAxes(chart, sourceFmt);
            }
            
            // 3. Series: type-aware coloring drawn from the series palette
            FormatChartSeries(chart, type, sourceFmt);
            
            // 4. Legend: hide for single-series and pie charts, otherwise format it
            FormatChartLegend(chart, type);
        }
        
        /// <summary>
        /// Two independent blocks: a failure on the chart area does not stop the plot area from
        /// being made transparent. With no plot-area fill, the white chart-area fill shows behind
        /// the data.
        /// </summary>
        private void FormatChartArea(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                ChartArea area = chart.ChartArea;
                area.Font.Name = ChartFontName;
                area.Font.Size = 9;
                // HexToOleColor turns the hex constants into the BGR integers that the interop
                // color properties take.
                area.Font.Color = HexToOleColor(TextBlackHex);
                
                // The fill is made solid before its color is assigned, so the color applies to a
                // solid fill.
                area.Format.Fill.Solid();
                area.Format.Fill.ForeColor.RGB = HexToOleColor("#FFFFFF");
                area.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            }
            catch { /* Best effort formatting */ }
            
            try
            {
                PlotArea plot = chart.PlotArea;
                plot.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                plot.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            }
            catch { /* Best effort formatting */ }
        }
        
        /// <summary>
        /// Turns the title on before writing its text, which comes from GetDefaultChartTitle, then
        /// styles it 12-point bold black with no border or fill.
        /// </summary>
        private void FormatChartTitle(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                chart.HasTitle = true;
                chart.ChartTitle.Text = GetDefaultChartTitle(chart);
                
                var font = chart.ChartTitle.Font;
                font.Name = ChartFontName;
                font.Size = 12;
                font.Bold = true;
                font.Color = HexToOleColor(TextBlackHex);
                
                chart.ChartTitle.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                chart.ChartTitle.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
            }
            catch { /* Best effort formatting */ }
        }
        
        /// <summary>
        /// A lone series with a real name titles the chart. A single series named Sales gives
        /// Sales, while Series1 (case-insensitive prefix check), several series, no series, a blank
        /// name or a failed lookup all give the generic title.
        /// </summary>
        private string GetDefaultChartTitle(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                if (chart.SeriesCollection().Count == 1)
                {
                    string seriesName = (chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series)?.Name;
                    if (!string.IsNullOrWhiteSpace(seriesName) &&
                        !seriesName.StartsWith("Series", StringComparison.OrdinalIgnoreCase))
                    {
                        return seriesName;
                    }
                }
            }
            catch { /* Name unavailable — fall through to generic title */ }
            
            return "Chart Title";
        }
        
        /// <summary>
        /// Value and category axes are handled in separate try blocks, and each property group
        /// inside them in its own. A chart that rejects one setting, such as gridlines on an axis
        /// that has none, still gets the rest.
        /// </summary>
        private void FormatChartAxes(Microsoft.Office.Interop.Excel.Chart chart, string numberFormat)
        {
            try
            {
                // The primary value axis loses its gridlines, shows the source number format on
                // its labels, and gets outside major ticks and a thin light-gray line.
                var veryVert = (Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                try { veryVert.HasMajorGridlines = false; } catch { }
                try { veryVert.HasMinorGridlines = false; } catch { }
                
                try
                {
                    veryVert.TickLabels.Font.Name = ChartFontName;
                    veryVert.TickLabels.Font.Size = 9;
                    veryVert.TickLabels.Font.Color = HexToOleColor(TextBlackHex);
                    // numberFormat comes from GetSourceNumberFormat: either the first formatted
                    // numeric cell in the source or the parenthesised thousands format.
                    veryVert.TickLabels.NumberFormat = numberFormat;
                }
                catch { /* Best effort formatting */ }
                
                try
                {
                    veryVert.MajorTickMark = XlTickMark.xlTickMarkOutside;
                    veryVert.MinorTickMark = XlTickMark.xlTickMarkNone;
                    veryVert.Border.Color = HexToOleColor(AxisLineHex);
                    veryVert.Border.Weight = XlBorderWeight.xlThin;
                }
                catch { /* Best effort formatting */ }
            }
            catch { /* Best effort formatting */ }
            
            try
            {
                // Category labels stay horizontal, and the axis gets no tick marks but the same
                // thin gray line as the value axis.
                var horiz = (Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                try { horiz.HasMajorGridlines = false; } catch { }
                try { horiz.HasMinorGridlines = false; } catch { }
                
                try
                {
                    horiz.TickLabels.Font.Name = ChartFontName;
                    horiz.TickLabels.Font.Size = 9;
                    horiz.TickLabels.Font.Color = HexToOleColor(TextBlackHex);
                    horiz.TickLabels.Orientation = XlTickLabelOrientation.xlTickLabelOrientationHorizontal;
                }
                catch { /* Best effort formatting */ }
                
                try
                {
                    horiz.MajorTickMark = XlTickMark.xlTickMarkNone;
                    horiz.MinorTickMark = XlTickMark.xlTickMarkNone;
                    horiz.Border.Color = HexToOleColor(AxisLineHex);
                    horiz.Border.Weight = XlBorderWeight.xlThin;
                }
                catch { /* Best effort formatting */ }
                
                // Low puts the category labels at the bottom edge of the plot area, below any
                // negative bars, instead of beside the axis line where it crosses the value axis.
                try { horiz.TickLabelPosition = XlTickLabelPosition.xlTickLabelPositionLow; }
                catch { /* Property not supported on this axis type */ }
            }
            catch { /* Best effort formatting */ }
        }
        
        /// <summary>
        /// Sets gap width for bar-like groups, colors each series from ChartSeriesColors according
        /// to type, then adds data labels for column and bar or for pie. A failed or zero series
        /// count ends the method before anything changes.
        /// </summary>
        private void FormatChartSeries(Microsoft.Office.Interop.Excel.Chart chart, string type, string numberFormat)
        {
            int count;
            try
            {
                count = chart.SeriesCollection().Count;
            }
            catch
            {
                return; // No series to format
            }
            
            if (count == 0) return;
            
            // Stock charts share the gap settings here and, through the switch's default branch,
            // the solid fill.
            if (type == "column" || type == "bar" || type == "stock")
            {
                try
                {
                    // Only the first chart group is adjusted, so a chart mixing types keeps its
                    // other groups' gaps. A single series gets gap width 60 and no overlap change,
                    // while two or more get 90 with overlap -10.
                    var group = chart.ChartGroups(1) as ChartGroup;
                    if (group != null)
                    {
                        group.GapWidth = (count > 1) ? 90 : 60; // Tighter gap for single series, wider for multiple series
                        if (count > 1) group.Overlap = -10; // Slight gap between columns of a group
                    }
                }
                catch { /* Best effort formatting */ }
            }
            
            // Series indices in the interop collection start at 1, so the palette index is i - 1:
            // series 1 gets Navy, and series 8 wraps back to Navy.
            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Excel.Series ser;
                try
                {
                    ser = chart.SeriesCollection(i) as Microsoft.Office.Interop.Excel.Series;
                    if (ser == null) continue;
                }
                catch
                {
                    continue; // Series access denied, skip
                }

                string colorHex = ChartSeriesColors[(i - 1) % ChartSeriesColors.Length];
                int oleColor = HexToOleColor(colorHex);
                
                try
                {
                    switch (type)
                    {
                        // Lines carry the color on the stroke, 2.25 points wide, with no markers
                        // or smoothing. The marker and smoothing setters have their own try
                        // blocks, so an unsupported one does not undo the color.
                        case "line":
                            ser.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            ser.Format.Line.ForeColor.RGB = oleColor;
                            ser.Format.Line.Weight = 2.25f;
                            try { ser.MarkerStyle = XlMarkerStyle.xlMarkerStyleNone; } catch { }
                            try { ser.Smooth = false; } catch { }
                            break;
                        // Scatter points become 6-point circles filled and outlined in the series
                        // color, with no connecting line.
                        case "scatter":
                            try
                            {
                                ser.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            }
                            catch { /* Best effort formatting */ }
                            try
                            {
                                ser.MarkerStyle = XlMarkerStyle.xlMarkerStyleCircle;
                                ser.MarkerSize = 6;
                                ser.MarkerBackgroundColor = oleColor;
                                ser.MarkerForegroundColor = oleColor;
                            }
                            catch { /* Best effort formatting */ }
                            break;
                        // For pie charts each slice gets a palette color instead of the series as
                        // a whole.
                        case "pie":
                            FormatPieSlices(ser);
                            break;
                        case "area":
                            ser.Format.Fill.Solid();
                            ser.Format.Fill.ForeColor.RGB = oleColor;
                            ser.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            break;
                        // Also reached by stock, surface and any type string that the cases above
                        // don't name.
                        default: // column, bar
                            ser.Format.Fill.Solid();
                            ser.Format.Fill.ForeColor.RGB = oleColor;
                            ser.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            break;
                    }
                }
                catch { /* Best effort formatting */ }
            }
            
            // Scatter, line, area, stock and surface charts get no data labels.
            if (type == "column" || type == "bar")
            {
                AddValueDataLabels(chart, count, numberFormat);
            }
            else if (type == "pie")
            {
                AddPieDataLabels(chart);
            }
        }
        
        /// <summary>
        /// Colors slice i with palette entry (i - 1) % 7 and a 1-point white outline, so adjacent
        /// slices stay visibly separated even when colors repeat after seven slices. A failed point
        /// count leaves the slices untouched.
        /// </summary>
        private void FormatPieSlices(Microsoft.Office.Interop.Excel.Series series)
        {
            int pointCount;
            try
            {
                pointCount = series.Points().Count;
            }
            catch
            {
                return;
            }
            
            for (int i = 1; i <= pointCount; i++)
            {
                try
                {
                    var point = series.Points(i) as Microsoft.Office.Interop.Excel.Point;
                    if (point == null) continue;
                    
                    point.Format.Fill.Solid();
                    point.Format.Fill.ForeColor.RGB = HexToOleColor(ChartSeriesColors[(i - 1) % ChartSeriesColors.Length]);
                    point.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    point.Format.Line.ForeColor.RGB = HexToOleColor("#FFFFFF");
                    point.Format.Line.Weight = 1f;
                }
                catch { /* Best effort formatting */ }
            }

        }
        

        // For 'Column' and 'Bar' charts, enable data labels showing raw values just outside the bar ends
        private void AddValueDataLabels(Microsoft.Office.Interop.Excel.Chart chart, int seriesCount, string numberFormat)
        {
            try
            {
                // Avoid cluttered labels on heavily populated charts
                int pointCount = 0;
                try { pointCount = chart.SeriesCollection(1).Points().Count; } catch { }
                // The first series' point count stands in for every series. Labels are skipped
                // when that count is unknown or zero, or when series × points exceeds 24: three
                // series of eight points (24) are labeled, five series of five points (25) are
                // not.
                if (pointCount == 0 || seriesCount * pointCount > 24) return;
                
                for (int i = 1; i <= seriesCount; i++)
                {
                    try
                    {
                        var series = chart.SeriesCollection(i) as Microsoft.Office.Interop.Excel.Series;
                        if (series == null) continue;
                        
                        // Labels are switched on before the label collection is fetched and
                        // configured. A series whose label collection cannot be obtained is
                        // skipped.
                        series.HasDataLabels = true;
                        var labels = series.DataLabels() as Microsoft.Office.Interop.Excel.DataLabels;
                        if (labels == null) continue;
                        
                        labels.ShowValue = true;
                        labels.ShowSeriesName = false;
                        labels.ShowCategoryName = false;
                        // Labels use the source number format, so label values match the
                        // value-axis labels.
                        labels.NumberFormat = numberFormat;
                        labels.Position = XlDataLabelPosition.xlLabelPositionOutsideEnd;
                        labels.Font.Name = ChartFontName;
                        labels.Font.Size = 9;
                        labels.Font.Color = HexToOleColor(TextBlackHex);
                    }
                    catch { /* Skip this series if data labels not available */ }
                }
            }
            catch { /* Best effort labeling */ }
        }
        
        /// <summary>
        /// Only the first series is labeled, since a pie displays one series. Each label shows
        /// category and percentage joined by a comma, such as North, 25%, with the 0% format
        /// rounding to a whole percent.
        /// </summary>
        private void AddPieDataLabels(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                var series = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
                if (series == null) return;
                
                series.HasDataLabels = true;
                var labels = series.DataLabels() as Microsoft.Office.Interop.Excel.DataLabels;
                if (labels == null) return;
                
                labels.ShowCategoryName = true;
                labels.ShowPercentage = true;
                labels.ShowValue = false;
                labels.Separator = ", ";
                // Percent only (no decimal places)
                labels.NumberFormat = "0%";
                
                labels.Position = XlDataLabelPosition.xlLabelPositionOutsideEnd;
                labels.Font.Name = ChartFontName;
                labels.Font.Size = 9;
                labels.Font.Color = HexToOleColor(TextBlackHex);
            }
            catch { /* Best effort labeling */ }
        }
        
        /// <summary>
        /// The legend is shown only for two or more series on a non-pie chart. A failed count is
        /// treated as zero and hides it. When shown, the legend sits at the bottom in 9-point Arial
        /// with no fill or border.
        /// </summary>
        private void FormatChartLegend(Microsoft.Office.Interop.Excel.Chart chart, string type)
        {
            try
            {
                int seriesCount = 0;
                try { seriesCount = chart.SeriesCollection().Count; } catch { }
                
                bool showLegend = seriesCount > 1 && type != "pie";
                chart.HasLegend = showLegend;
                if (!showLegend) return;
                
                var legend = chart.Legend;
                legend.Position = XlLegendPosition.xlLegendPositionBottom;
                legend.Font.Name = ChartFontName;
                legend.Font.Size = 9;
                legend.Font.Color = HexToOleColor(TextBlackHex);
                try
                {
                    legend.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    legend.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                }
                catch { /* Best effort formatting */ }
            }
            catch { /* Best effort formatting */ }
        }
        
        /// <summary>
        /// Scans the first area of the range row by row and returns the number format of the first
        /// cell whose Value2 is a double and whose format is not General. Text headers are skipped
        /// because their Value2 is a string. Dates also arrive through Value2 as doubles, so a date
        /// column early in the scan can supply a date format.
        /// </summary>
        private string GetSourceNumberFormat(Microsoft.Office.Interop.Excel.Range dataRange)
        {
            try
            {
                if (dataRange != null && dataRange.Areas.Count > 0)
                {
                    var area = dataRange.Areas[1];
                    // The scan is capped at the first 10 rows and 10 columns (100 cells), so a
                    // large range does not cost one COM call per cell.
                    int maxR = Math.Min(area.Rows.Count, 10);
                    int maxC = Math.Min(area.Columns.Count, 10);
                    
                    for (int r = 1; r <= maxR; r++)
                    {
                        for (int c = 1; c <= maxC; c++)
                        {
                            var cell = area.Cells[r, c] as Microsoft.Office.Interop.Excel.Range;
                            if (cell?.Value2 is double)
                            {
                                string fmt = cell.NumberFormat as string;
                                if (!string.IsNullOrEmpty(fmt) && !fmt.Equals("General", StringComparison.OrdinalIgnoreCase))
                                {
                                    return fmt;
                                }
                            }
                        }
                    }
                }
            }
            catch { /* Number format unavailable — fall through to default format */ }
            
            // Fallback when no formatted number is found: thousands separators, no decimals,
            // negatives in parentheses. For example, 12500 shows as 12,500 and -300 as (300).
            return "#,##0;(#,##0)";
        }
        
        // Apply the active color palette to the chart, cycling colors per series.
        // NOFILL entries are skipped so the next real color in the palette is used instead.
        public void ApplyPaletteToChart(Microsoft.Office.Interop.Excel.Chart chart)
        {
            // Failures are swallowed. The method returns quietly when there is no chart, no add-in
            // palette, an empty palette or no readable series count.
            try
            {
                if (chart == null) return;
                
                var paletteManager = Globals.ThisAddIn?.ColorPalette;
                if (paletteManager?.CurrentPalette?.Colors == null || paletteManager.CurrentPalette.Colors.Count == 0)
                    return;
                var paletteColors = paletteManager.CurrentPalette.Colors;
                
                int seriesCount;
                try
                {
                    seriesCount = chart.SeriesCollection().Count;
                }
                catch
                {
                    return;
                }
                
                for (int i = 1; i <= seriesCount; i++)
                {
                    try
                    {
                        var series = chart.SeriesCollection(i) as Microsoft.Office.Interop.Excel.Series;
                        if (series == null) continue;
                        
                        // Series i starts at palette slot (i - 1) % count and steps forward past
                        // NOFILL entries, at most count times. With palette [A, NOFILL, B], series
                        // 1 gets A, series 2 lands on NOFILL and moves to B, series 3 gets B and
                        // series 4 gets A again, so neighbours can share a color. An all-NOFILL
                        // palette or an entry with no color leaves that series unchanged.
                        int paletteIndex = (i - 1) % paletteColors.Count;
                        string hex = paletteColors[paletteIndex].Color;
                        for (int guard = 0; hex != null && hex.Equals("NOFILL", StringComparison.OrdinalIgnoreCase) && guard < paletteColors.Count; guard++)
                        {
                            paletteIndex = (paletteIndex + 1) % paletteColors.Count;
                            hex = paletteColors[paletteIndex].Color;
                        }
                        if (string.IsNullOrEmpty(hex) || hex.Equals("NOFILL", StringComparison.OrdinalIgnoreCase))
                            continue;
                        
                        int oleColor = HexToOleColor(hex);
                        // The fill color is set without forcing a solid fill. For line and scatter
                        // charts the same value also goes to the line and markers below.
                        series.Format.Fill.ForeColor.RGB = oleColor;
                        
                        try
                        {
                            // The check uses the chart-level type, read again on each series pass.
                            if (IsLineOrScatterType(chart.ChartType))
                            {
                                series.Format.Line.ForeColor.RGB = oleColor;
                                try { series.MarkerForegroundColor = oleColor; } catch { }
                                try { series.MarkerBackgroundColor = oleColor; } catch { }
                            }
                        }
                        catch { /* Best effort formatting */ }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        // Line and scatter charts also carry the series color on their lines and markers
        private static bool IsLineOrScatterType(XlChartType chartType)
        {
            // Seven types count as line or scatter. Other variants, such as 100% stacked lines or
            // smoothed scatter, return false and get only the fill color.
            switch (chartType)
            {
                case XlChartType.xlLine:
                case XlChartType.xlLineMarkers:
                case XlChartType.xlLineStacked:
                case XlChartType.xlLineMarkersStacked:
                case XlChartType.xlXYScatter:
                case XlChartType.xlXYScatterLines:
                case XlChartType.xlXYScatterLinesNoMarkers:
                    return true;
                default:
                    return false;
            }
        }
        
        // Convert "#RRGGBB" into BGR integer for Excel internal use
        private static int HexToOleColor(string hex)
        {
            // Null, empty, or any string that is not six characters after its leading # signs are
            // removed returns 0, which Excel shows as black. Six characters that are not hex
            // digits make Convert.ToInt32 throw, and the callers' try blocks absorb that.
            if (string.IsNullOrEmpty(hex))
                return 0;
            hex = hex.TrimStart('#');
            if (hex.Length != 6)
                return 0;
            int r = Convert.ToInt32(hex.Substring(0, 2), 16);
            int g = Convert.ToInt32(hex.Substring(2, 2), 16);
            int b = Convert.ToInt32(hex.Substring(4, 2), 16);
            // Red goes to the low byte and blue to the high byte: #102030 gives r 0x10, g 0x20, b
            // 0x30 and returns 0x302010. ColorToRgb packs System.Drawing colors in the same
            // layout.
            return (b << 16) | (g << 8) | r;
        }
        

        // Adds a statistical reference line (average or median of the Y-axis data) to the chart
        // Positioned at the appropriate Y value on the primary value axis
        public void AddStatisticsLine(Microsoft.Office.Interop.Excel.Chart chart)
        {
            // Draws the line as a free shape over the plot area rather than as a chart series, so
            // it is placed once from the current axis scale and does not move if the scale later
            // changes. Any failure ends the method silently.
            try
            {
                if (chart == null || chart.SeriesCollection().Count == 0)
                    return;
                
                // Show the configuration dialog
                using (var dlg = new Dialogs.StatLineDialog())
                {
                    // The dialog is modal; nothing is computed or drawn unless it reports Applied.
                    dlg.ShowDialog();
                    if (!dlg.Applied)
                        return;
                    
                    // Calculate the statistics value
                    double statValue = ComputeStatValue(chart, dlg.LineType, dlg.CustomValue);
                    
                    // Get chart dimensions for positioning the shape
                    var plotArea = chart.PlotArea;
                    var primaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                    
                    // Calculate the Y position: map the stat value to the plot area coordinates
                    double minScale = (double)primaryValueAxis.MinimumScale;
                    // These are the axis bounds as they stand now, whether set by hand or chosen
                    // automatically by Excel.
                    double maxScale = (double)primaryValueAxis.MaximumScale;
                    
                    if (maxScale == minScale) return; // Avoid division by zero
                    
                    // Linear interpolation from value to pixel position
                    double yRatio = (statValue - minScale) / (maxScale - minScale);
                    // Chart coordinates grow downward, hence 1 - yRatio. For an axis from 0 to
                    // 100, a stat of 25, InsideTop 20 and InsideHeight 200, yRatio is 0.25 and
                    // yPos is 20 + 200 × 0.75 = 170. A stat outside the axis range lands above or
                    // below the plot area.
                    double yPos = plotArea.InsideTop + (plotArea.InsideHeight * (1 - yRatio));
                    
                    // Create a line shape at the calculated Y position with configured color and style
                    double lineLeft = plotArea.InsideLeft;
                    double lineRight = plotArea.InsideLeft + plotArea.InsideWidth;
                    
                    // The horizontal line spans the inside width of the plot area at yPos, in
                    // chart points.
                    var lineShape = chart.Shapes.AddLine((float)lineLeft, (float)yPos, (float)lineRight, (float)yPos);
                    var lineFormat = lineShape.Line;
                    // Color, weight, style and label settings all come from the dialog the user
                    // just closed.
                    lineFormat.ForeColor.RGB = ColorToRgb(dlg.LineColor);
                    lineFormat.Weight = dlg.LineWeight;
                    lineFormat.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                    
                    // Apply dash style based on index
                    switch (dlg.LineStyleIndex)
                    {
                        // An index outside 0 to 5 leaves the line's dash style as Excel created
                        // it.
                        case 0: // Solid
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineSolid;
                            break;
                        case 1: // Dashed
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineDash;
                            break;
                        case 2: // Dotted
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineSquareDot;
                            break;
                        case 3: // Dash-Dot
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineDashDot;
                            break;
                        case 4: // Dash-Dot-Dot
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineDashDotDot;
                            break;
                        case 5: // Long Dash
                            lineFormat.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineLongDash;
                            break;
                    }
                    
                    lineShape.Name = "VelrinexStatLine";
                    
                    // Add data label if requested
                    if (dlg.LabelContents != Dialogs.StatLineLabelContents.None)
                    {
                        // Label text comes from BuildStatLabel. When LabelContents is None, no
                        // text box is added.
                        string labelText = BuildStatLabel(dlg.LineType, statValue, dlg.LabelContents);
                        
                        // Create a simple text box near the line for the label
                        var labelShape = chart.Shapes.AddTextbox(
                            Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                            (float)lineRight + 4f,     // Position to the right of the line
                            (float)yPos - 8f,          // Center on the line
                            120f, 18f);                // Default width/height
                        
                        // The text box starts 120 × 18 points just right of the line's end and 8
                        // points above yPos; AutoSize then fits it to the text.
                        labelShape.TextFrame.Characters().Text = labelText;
                        labelShape.TextFrame.AutoSize = true;
                        
                        var font = labelShape.TextFrame.Characters().Font;
                        font.Size = 8;
                        font.Bold = dlg.BoldFont;
                        // Zero is black in the BGR encoding that ColorToRgb produces.
                        font.Color = dlg.MatchLineColor ? ColorToRgb(dlg.LineColor) : 0; // Black or matching line color
                        
                        // With no border and no fill, only the label text shows over the chart.
                        labelShape.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        labelShape.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        labelShape.Name = "VelrinexStatLabel";
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        // Computes the statistics value from series Y data based on selected line type
        private double ComputeStatValue(Microsoft.Office.Interop.Excel.Chart chart, Dialogs.StatLineType lineType, double customValue)
        {
            // Custom ignores the data and returns the dialog value as it is.
            if (lineType == Dialogs.StatLineType.Custom)
                return customValue;
            
            // Get Y data from the first series
            var series = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
            var values = new List<double>();
            
            if (series != null)
            {
                // Series.Values comes back from interop as an array. Only double, int and decimal
                // elements are kept, so blanks and text are dropped rather than counted as zero.
                var valuesArray = series.Values as Array;
                if (valuesArray != null)
                {
                    foreach (var val in valuesArray)
                    {
                        if (val is double d)
                            values.Add(d);
                        else if (val is int i)
                            values.Add(i);
                        else if (val is decimal dec)
                            values.Add((double)dec);
                    }
                }
            }
            
            // With no numeric values the result is 0, which AddStatisticsLine still draws at the 0
            // position of the axis.
            if (values.Count == 0)
                return 0.0;
            
            // Compute based on line type
            switch (lineType)
            {
                case Dialogs.StatLineType.Average:
                    return values.Average();
                
                // Any type other than Custom and Average takes the median. An even count averages
                // the two middle values: {4, 1, 3, 2} sorts to 1, 2, 3, 4, mid is 2, and the
                // result is (2 + 3) / 2 = 2.5. An odd count takes the middle value: {5, 1, 3}
                // gives 3.
                default:
                    var sorted = values.OrderBy(v => v).ToList();
                    int mid = sorted.Count / 2;
                    return sorted.Count % 2 == 0 
                        ? (sorted[mid - 1] + sorted[mid]) / 2.0 
                        : sorted[mid];
            }
        }
        
        // Builds the formatted label text based on line type and content setting
        private string BuildStatLabel(Dialogs.StatLineType lineType, double value, Dialogs.StatLineLabelContents contents)
        {
            // Custom, and any other type not listed, gets the prefix Value.
            string prefix = lineType switch
            {
                Dialogs.StatLineType.Average => "Avg",
                Dialogs.StatLineType.Median => "Med",
                _ => "Value"
            };
            
            // Format the number with commas if applicable
            string formattedValue = value == Math.Floor(value) 
                ? value.ToString("#,##0") 
                : value.ToString("#,##0.00");
            
            // Whole values print without decimals and others with two, using the current culture's
            // group separator: 1234 becomes 1,234 and 1234.5 becomes 1,234.50. LabelAndValue gives
            // text like Avg: 1,234; None or an unlisted setting gives an empty string.
            switch (contents)
            {
                case Dialogs.StatLineLabelContents.LabelAndValue:
                    return $"{prefix}: {formattedValue}";
                case Dialogs.StatLineLabelContents.LabelOnly:
                    return prefix;
                case Dialogs.StatLineLabelContents.ValueOnly:
                    return formattedValue;
                default:
                    return "";
            }
        }
        
        /// <summary>
        /// Packs a System.Drawing color into the BGR integer the interop color properties use: red
        /// in the low byte, blue in the high byte, alpha dropped.
        /// </summary>
        private int ColorToRgb(System.Drawing.Color c)
        {
            return c.R | (c.G << 8) | (c.B << 16);
        }
        

        // Adds a shaded horizontal target band (lower/upper bound) behind the chart data,
        // built from three stacked columns on the secondary axis
        public void AddTargetBand(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                // Errors here surface as a warning message box, unlike most methods in this class,
                // which fail silently. The inner formatting steps still swallow their own
                // failures.
                if (chart == null) return;
                
                if (chart.SeriesCollection().Count == 0) return;
                
                // The first series supplies the category labels and the point count that the band
                // columns must match.
                Microsoft.Office.Interop.Excel.Series originalSeries = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
                if (originalSeries == null) return;
                
                int pointCount = 0;
                try
                {
                    pointCount = chart.SeriesCollection(1).Points().Count;
                }
                catch
                {
                    // If the point count cannot be read, ten band columns are built.
                    pointCount = 10;
                }
                
                double minScale = 0;
                // Used only when the primary value axis scale cannot be read.
                double maxScale = 1000;
                try
                {
                    var primaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                    minScale = (double)primaryValueAxis.MinimumScale;
                    maxScale = (double)primaryValueAxis.MaximumScale;
                }
                catch { }
                
                // Suggest a band across the middle of the axis, rounded to a tidy step
                double span = maxScale - minScale;
                double defaultLower = minScale + span * 0.35;
                double defaultUpper = minScale + span * 0.65;
                // The suggested bounds sit at 35% and 65% of the axis span, rounded to a tenth of
                // the span's power of ten. For an axis from 0 to 250, the span is 250, the bounds
                // are 87.5 and 162.5, the step is 10^2 / 10 = 10, and the bounds round to 90 and
                // 160. A span under 1 is treated as 1, giving step 0.1. Math.Round rounds halves
                // to even, so 3.5 steps becomes 4 and 6.5 becomes 6.
                double step = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1, span)))) / 10;
                if (step > 0)
                {
                    defaultLower = Math.Round(defaultLower / step) * step;
                    defaultUpper = Math.Round(defaultUpper / step) * step;
                }
                
                // The dialog opens with the suggested bounds and returns the user's bounds, color
                // and transparency.
                using (var dlg = new Dialogs.TargetBandDialog(defaultLower, defaultUpper))
                {
                    dlg.ShowDialog();
                    
                    if (!dlg.Applied) return;
                    
                    double lowerBound = dlg.LowerBound;
                    double upperBound = dlg.UpperBound;
                    System.Drawing.Color bandColor = dlg.BandColor;
                    // The dialog's percentage becomes the 0-to-1 fraction that Fill.Transparency
                    // takes: 40 becomes 0.4.
                    double transparency = dlg.Transparency / 100.0;
                    
                    // Create data arrays for the three series
                    double[] lowerValues = new double[pointCount];
                    double[] middleValues = new double[pointCount];
                    double[] upperValues = new double[pointCount];
                    
                    double chartMax = maxScale;
                    // If the upper bound is above the axis maximum, the stack height grows to 120%
                    // of the upper bound: an upper bound of 1200 on a 0–1000 axis gives chartMax
                    // 1440.
                    if (upperBound > chartMax)
                    {
                        chartMax = upperBound * 1.2; 
                    }
                    
                    // Each category gets three stacked values: an invisible base of lowerBound,
                    // the visible band of upperBound - lowerBound, and an invisible cap of
                    // chartMax - upperBound, so every column top reaches chartMax. With bounds 90
                    // and 160 on a 0–250 axis, the values are 90, 70 and 90.
                    for (int i = 0; i < pointCount; i++)
                    {
                        lowerValues[i] = lowerBound;
                        middleValues[i] = upperBound - lowerBound;
                        upperValues[i] = chartMax - upperBound;
                    }
                    
                    // Get X values from original series if available
                    object xValues;
                    try
                    {
                        // Categories come from the first series. If they cannot be read, labels 1,
                        // 2, 3 and so on are used.
                        xValues = originalSeries.XValues;
                    }
                    catch
                    {
                        // Create numeric X values if original doesn't have them
                        string[] numericX = new string[pointCount];
                        for (int i = 0; i < pointCount; i++)
                        {
                            numericX[i] = (i + 1).ToString();
                        }
                        xValues = numericX;
                    }
                    
                    // *** Add three data series ***
                    // Bottom series (Lower)
                    Microsoft.Office.Interop.Excel.Series lowerSeries = chart.SeriesCollection().NewSeries() as Microsoft.Office.Interop.Excel.Series;
                    // Each band series is created empty by NewSeries and filled from the arrays.
                    // All three are stacked columns on the secondary axis group, so they stack on
                    // their own axis beside the primary series.
                    lowerSeries.Name = "Lower";
                    lowerSeries.Values = lowerValues;
                    lowerSeries.XValues = xValues;
                    lowerSeries.ChartType = XlChartType.xlColumnStacked;
                    lowerSeries.AxisGroup = XlAxisGroup.xlSecondary;
                    
                    // Make bottom series invisible
                    try
                    {
                        // White at full transparency makes the base invisible. If that is
                        // rejected, the fallback hides the fill outright.
                        lowerSeries.Format.Fill.Solid();
                        lowerSeries.Format.Fill.ForeColor.RGB = 0xFFFFFF;
                        lowerSeries.Format.Fill.Transparency = 1.0f;
                        lowerSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch
                    {
                        try
                        {
                            lowerSeries.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }
                        catch
                        {}
                    }
                    

                    // Middle series (Upper)
                    Microsoft.Office.Interop.Excel.Series upperSeries = chart.SeriesCollection().NewSeries() as Microsoft.Office.Interop.Excel.Series;
                    upperSeries.Name = "Upper";
                    upperSeries.Values = middleValues;
                    upperSeries.XValues = xValues;
                    upperSeries.ChartType = XlChartType.xlColumnStacked;
                    upperSeries.AxisGroup = XlAxisGroup.xlSecondary;
                    
                    // Format band
                    try
                    {
                        // Only the middle series is visible: the dialog's color and transparency,
                        // with no outline.
                        upperSeries.Format.Fill.Solid();
                        upperSeries.Format.Fill.ForeColor.RGB = ColorToRgb(bandColor);
                        upperSeries.Format.Fill.Transparency = (float)transparency;
                        upperSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch
                    {
                    }
                    
                    // Top series (Max)
                    Microsoft.Office.Interop.Excel.Series maxSeries = chart.SeriesCollection().NewSeries() as Microsoft.Office.Interop.Excel.Series;
                    maxSeries.Name = "Max";
                    maxSeries.Values = upperValues;
                    maxSeries.XValues = xValues;
                    maxSeries.ChartType = XlChartType.xlColumnStacked;
                    maxSeries.AxisGroup = XlAxisGroup.xlSecondary;
                    
                    // Make top series invisible
                    try
                    {
                        // The cap is hidden the same way as the base, so only the band between the
                        // bounds shows.
                        maxSeries.Format.Fill.Solid();
                        maxSeries.Format.Fill.ForeColor.RGB = 0xFFFFFF;
                        maxSeries.Format.Fill.Transparency = 1.0f;
                        maxSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                    }
                    catch
                    {
                        try
                        {
                            maxSeries.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }
                        catch { }
                    }
                    
                    // *** Configure secondary value axis ***
                    try
                    {
                        // The secondary axis spans minScale to chartMax, so band values read on
                        // the same scale as the primary axis whenever chartMax equals the primary
                        // maximum. The ;;; format blanks positive, negative and zero labels,
                        // hiding the axis text.
                        Microsoft.Office.Interop.Excel.Axis secondaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlSecondary);
                        secondaryValueAxis.MinimumScale = minScale;
                        secondaryValueAxis.MaximumScale = chartMax;
                        
                        // Hide the secondary axis
                        secondaryValueAxis.HasTitle = false;
                        secondaryValueAxis.TickLabels.NumberFormat = ";;;";
                        secondaryValueAxis.MajorTickMark = XlTickMark.xlTickMarkNone;
                        secondaryValueAxis.MinorTickMark = XlTickMark.xlTickMarkNone;
                        secondaryValueAxis.Border.LineStyle = XlLineStyle.xlLineStyleNone;
                    }
                    catch
                    {
                    }
                    
                    // Remove the gap between the band columns (last chart group holds the band)
                    try
                    {
                        // The band is taken to be in the last chart group. A gap width of 0 lets
                        // adjacent band columns join into one continuous strip.
                        chart.ChartGroups(chart.ChartGroups().Count).GapWidth = 0;
                    }
                    catch { }
                    
                    // Stack the band series in order: Lower, Upper, Max
                    try
                    {
                        // Plot orders 1, 2 and 3 put the base at the bottom of the stack, the band
                        // in the middle and the cap on top.
                        lowerSeries.PlotOrder = 1;
                        upperSeries.PlotOrder = 2;
                        maxSeries.PlotOrder = 3;
                    }
                    catch { }
                    
                    // Remove band series from the legend
                    try
                    {
                        Microsoft.Office.Interop.Excel.Legend chartLegend = chart.Legend;
                        if (chartLegend != null)
                        {
                            // Entries are walked from last to first, so deleting one does not
                            // shift the index of entries still to visit. An entry is matched by
                            // its text against the three band names; if its text cannot be read,
                            // it is deleted only when it is among the last three entries.
                            for (int i = chartLegend.LegendEntries().Count; i >= 1; i--)
                            {
                                try
                                {
                                    var entry = chartLegend.LegendEntries(i) as Microsoft.Office.Interop.Excel.LegendEntry;
                                    if (entry != null)
                                    {
                                        string seriesName = entry.Format.TextFrame2.TextRange.Text;
                                        

                                        if (seriesName == "Lower" || seriesName == "Upper" || seriesName == "Max")
                                        {
                                            entry.Delete();
                                        }
                                    }
                                }
                                catch
                                {
                                    // Entry text unavailable: the band series are the last three entries
                                    try
                                    {
                                        int totalSeries = chartLegend.LegendEntries().Count;
                                        if (i > totalSeries - 3)
                                        {
                                            chartLegend.LegendEntries(i).Delete();
                                        }
                                    }
                                    catch
                                    {}
                                }
                            }
                        }
                    }
                    catch
                    {}
                }
            }
            
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error adding target band: " + ex.Message, "Velrinex",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

        }
        

        // Adds growth (CAGR) arrows to the chart, drawn as XY series whose points live on a helper sheet
        public void AddGrowthArrow(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                // Reads the first series, lets the user define arrows in a dialog, writes each
                // arrow's path to a helper sheet and plots it as an XY line with an arrowhead and
                // a CAGR label, then rescales the axes so the arrows fit.
                if (chart == null) return;
                
                // Need at least one series to generate from the data
                if (chart.SeriesCollection().Count == 0) return;
                
                var series = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
                if (series == null) return;
                
                // Get data series values
                int pointCount = 0;
                var yValues = new List<double>();
                
                var valuesArray = series.Values as Array;
                if (valuesArray != null)
                {
                    // pointCount is the length of the values array. Every element is kept in
                    // order, with anything that is not a double or int recorded as 0, so yValues
                    // stays aligned with periods 1 to pointCount.
                    pointCount = valuesArray.Length;
                    foreach (var val in valuesArray)
                    {
                        if (val is double d)
                            yValues.Add(d);
                        else if (val is int i)
                            yValues.Add((double)i);
                        else
                            yValues.Add(0.0);
                    }
                }
                
                if (pointCount == 0) return;
                
                // Show the dialog
                using (var dlg = new Dialogs.GrowthArrowDialog(pointCount, yValues.ToArray()))
                {
                    dlg.ShowDialog();
                    // Nothing is written unless the dialog was applied with at least one arrow.
                    if (!dlg.Applied || dlg.Arrows.Count == 0) return;
                    
                    // The helper data goes into the active workbook
                    Microsoft.Office.Interop.Excel.Workbook wb = _excelApp.ActiveWorkbook;
                    if (wb == null) return;
                    
                    // Screen updating and calculation are saved and switched off so the many cell
                    // writes below neither redraw nor recalculate one at a time. Both are restored
                    // after the axis step, or early if the helper sheet cannot be obtained.
                    bool prevScreenUpdate = _excelApp.ScreenUpdating;
                    XlCalculation prevCalc = _excelApp.Calculation;
                    
                    _excelApp.ScreenUpdating = false;
                    _excelApp.Calculation = XlCalculation.xlCalculationManual;
                    
                    // Get or create helper sheet
                    Microsoft.Office.Interop.Excel.Worksheet helperSheet;
                    try
                    {
                        helperSheet = GetOrCreateHelperSheet(wb);
                    }
                    catch
                    {
                        _excelApp.ScreenUpdating = prevScreenUpdate;
                        _excelApp.Calculation = prevCalc;
                        return;
                    }
                    
                    
                    int nextEmptyRow = 1;
                    try
                    {
                        // Finds where this run's rows start. An empty sheet (a used range of one
                        // cell with A1 empty) starts at row 1. Otherwise writing starts one blank
                        // row below the used range: used rows 1 to 12 give 1 + 12 + 1 = 14.
                        bool isEmpty = (helperSheet.UsedRange.Count <= 1);
                        if (isEmpty && (helperSheet.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range).Value != null)
                        {
                            isEmpty = false;
                        }
                        
                        if (!isEmpty)
                        {
                            nextEmptyRow = helperSheet.UsedRange.Row + helperSheet.UsedRange.Rows.Count + 1;
                        }
                    }
                    catch { }
                    
                    // Current value axis range
                    double overallMinY = 0;
                    // Used when the primary axis scale cannot be read; these bounds feed the final
                    // rescale.
                    double overallMaxY = 1000;
                    try
                    {
                        var primaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                        overallMinY = (double)primaryValueAxis.MinimumScale;
                        overallMaxY = (double)primaryValueAxis.MaximumScale;
                    }
                    catch { }
                    
                    int arrowIdx = 0;
                    foreach (var arrow in dlg.Arrows)
                    {
                        // arrowIdx advances before validation, so a skipped arrow still takes its
                        // block of rows and its number in the series names. The second arrow is
                        // Growth 2 even if the first was skipped.
                        arrowIdx++;
                        string seriesSuffix = (arrowIdx > 1) ? " " + arrowIdx.ToString() : "";
                        
                        int startIdx = arrow.StartPeriod - 1; // Convert to 0-indexed
                        int endIdx = arrow.EndPeriod - 1;     // Convert to 0-indexed
                        
                        // Periods from the dialog start at 1. An arrow is skipped when either end
                        // is outside 1 to pointCount or both ends are the same period; the start
                        // may come after the end.
                        if (startIdx < 0 || endIdx < 0 || startIdx >= pointCount || endIdx >= pointCount || startIdx == endIdx)
                            continue;
                        
                        // Blocks of 6 rows: arrows are stacked below one another going down
                        int blockRow = nextEmptyRow + (arrowIdx - 1) * 6;
                        // Block layout: column A holds row captions. From column B, the first row
                        // holds the path's Y values and the next row their X positions as period
                        // numbers. The third row holds the label value, and the fourth and fifth
                        // the offset and height. The sixth row stays blank.
                        int headerRow = blockRow;
                        int valueRow = blockRow + 1;
                        
                        // Write helper headers
                        (helperSheet.Cells[(blockRow + 0), 1] as Microsoft.Office.Interop.Excel.Range).Value = "Growth" + seriesSuffix;
                        (helperSheet.Cells[(blockRow + 1), 1] as Microsoft.Office.Interop.Excel.Range).Value = "Growth X" + seriesSuffix;
                        (helperSheet.Cells[(blockRow + 2), 1] as Microsoft.Office.Interop.Excel.Range).Value = "Growth Label" + seriesSuffix;
                        (helperSheet.Cells[(blockRow + 3), 1] as Microsoft.Office.Interop.Excel.Range).Value = "Y Offset";
                        (helperSheet.Cells[(blockRow + 4), 1] as Microsoft.Office.Interop.Excel.Range).Value = "Y Height";
                            
                        // Bar tops at the two ends of the arrow.
                        double yStart = startIdx < yValues.Count ? yValues[startIdx] : 0;
                        double yEnd = endIdx < yValues.Count ? yValues[endIdx] : 0;
                        
                        // Maximum value in the range for horizontal connector
                        double maxInRange = 0;
                        // The connector rises above the highest bar between the two ends. The scan
                        // starts from 0, so all-negative data places the connector relative to
                        // zero.
                        int minIdx = Math.Min(startIdx, endIdx);
                        int maxIdx = Math.Max(startIdx, endIdx);
                        for (int w = minIdx; w <= maxIdx; w++)
                        {
                            if (w < yValues.Count && yValues[w] > maxInRange)
                            {
                                maxInRange = yValues[w];
                            }
                        }
                        
                        // Calculate vertical geometry height
                        double arrowOffset = dlg.ArrowOffset;
                        double arrowHeight = dlg.ArrowHeight;
                        // Worked example: values 10, 20, 15, 30, 25, an arrow from period 2 to 4,
                        // offset 5 and height 10. The start and end bars are 20 and 30 and the
                        // highest bar between them is 30, so baseVerticalY is 30 + 5 + 10 = 45 and
                        // centerX is 3.
                        double baseVerticalY = maxInRange + arrowOffset + arrowHeight;
                        
                        // Center X position for label
                        double centerX = (arrow.StartPeriod + arrow.EndPeriod) / 2.0;
                        
                        int yValuesStartCol = 2;
                        
                        // Write offset & height values
                        (helperSheet.Cells[(headerRow + 3), 2] as Microsoft.Office.Interop.Excel.Range).Value = arrowOffset;
                        (helperSheet.Cells[(headerRow + 4), 2] as Microsoft.Office.Interop.Excel.Range).Value = arrowHeight;
                        
                        // Y values (arrowX) and period positions (arrowY) based on style
                        double[] arrowX;
                        double[] arrowY;
                        
                        // Continuing the example, Angled gives Y 25, 45, 45, 35 at X 2, 2, 4, 4:
                        // up from the start bar, across, then down to the end bar. Flat gives Y
                        // 45, 45 at X 2, 4. The default path adds a midpoint, Y 25, 45, 45, 45, 35
                        // at X 2, 2, 3, 4, 4. The arrays named arrowX carry the Y values and
                        // arrowY the X positions.
                        switch (dlg.LineStyle)
                        {
                            case Dialogs.GrowthArrowLineStyle.Angled:
                                arrowX = new double[] { yStart + arrowOffset, baseVerticalY, baseVerticalY, yEnd + arrowOffset };
                                arrowY = new double[] { arrow.StartPeriod, arrow.StartPeriod, arrow.EndPeriod, arrow.EndPeriod };
                                break;
                                
                            case Dialogs.GrowthArrowLineStyle.Flat:
                                arrowX = new double[] { baseVerticalY, baseVerticalY };
                                arrowY = new double[] { arrow.StartPeriod, arrow.EndPeriod };
                                break;
                                
                            default:
                                arrowX = new double[] { yStart + arrowOffset, baseVerticalY, baseVerticalY, baseVerticalY, yEnd + arrowOffset };
                                arrowY = new double[] { arrow.StartPeriod, arrow.StartPeriod, centerX, arrow.EndPeriod, arrow.EndPeriod };
                                break;
                        }
                        
                        // Y values go in the block's first row, starting at column B.
                        for (int c = 0; c < arrowX.Length; c++)
                        {
                            (helperSheet.Cells[headerRow, yValuesStartCol + c] as Microsoft.Office.Interop.Excel.Range).Value = arrowX[c];
                        }
                        
                        for (int c = 0; c < arrowY.Length; c++)
                        {
                            (helperSheet.Cells[valueRow, yValuesStartCol + c] as Microsoft.Office.Interop.Excel.Range).Value = arrowY[c];
                        }
                        

                        // A linked label cell holds a formula pointing at the user's cell, so the
                        // helper value follows that cell. An address without a sheet is qualified
                        // with the active sheet's name, quoted when the name contains a space: B7
                        // on sheet Q1 Data becomes ='Q1 Data'!B7.
                        if (arrow.IsLinkedToCell && !string.IsNullOrEmpty(arrow.LinkedCellAddress))
                        {
                            string safeAddress = arrow.LinkedCellAddress;
                            if (!safeAddress.Contains("!"))
                            {
                                var chartSheet = (_excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet);
                                if (chartSheet != null)
                                {
                                    string chartSheetName = chartSheet.Name;
                                    if (chartSheetName.Contains(" "))
                                        safeAddress = $"'{chartSheetName}'!{safeAddress}";
                                    else
                                        safeAddress = $"{chartSheetName}!{safeAddress}";
                                }
                            }
                            (helperSheet.Cells[(headerRow + 2), yValuesStartCol] as Microsoft.Office.Interop.Excel.Range).Formula = "=" + safeAddress;
                        }
                        else
                        {
                            (helperSheet.Cells[(headerRow + 2), yValuesStartCol] as Microsoft.Office.Interop.Excel.Range).Value = arrow.GrowthRate;
                        }
                        (helperSheet.Cells[(headerRow + 2), yValuesStartCol] as Microsoft.Office.Interop.Excel.Range).NumberFormat = "0.0%";
                        
                        // Add XY plot series from the helper rows
                        Microsoft.Office.Interop.Excel.Series arrowSeries = chart.SeriesCollection().NewSeries() as Microsoft.Office.Interop.Excel.Series;
                        arrowSeries.Name = "Growth" + seriesSuffix;
                        // The series reads its points from the helper cells rather than from
                        // arrays, so editing those cells moves the path. Values span the first row
                        // across as many columns as the path has points, and XValues the row below
                        // it.
                        arrowSeries.Values = helperSheet.Range[helperSheet.Cells[headerRow, yValuesStartCol], helperSheet.Cells[headerRow, yValuesStartCol + arrowX.Length - 1]];
                        arrowSeries.XValues = helperSheet.Range[helperSheet.Cells[headerRow + 1, yValuesStartCol], helperSheet.Cells[headerRow + 1, yValuesStartCol + arrowY.Length - 1]];
                        // An XY line on the secondary group places points by period number,
                        // independent of the primary category axis.
                        arrowSeries.ChartType = XlChartType.xlXYScatterLines;
                        arrowSeries.AxisGroup = XlAxisGroup.xlSecondary;
                        
                        // Style the arrow
                        arrowSeries.Format.Line.ForeColor.RGB = ColorToRgb(dlg.LineColor);
                        arrowSeries.Format.Line.Weight = dlg.LineWeight;
                        arrowSeries.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        arrowSeries.MarkerStyle = XlMarkerStyle.xlMarkerStyleNone;
                        
                        // Try to add an arrowhead at the end of the line
                        try
                        {
                            // The arrowhead is drawn at the last point, the end period. If these
                            // settings fail, a plain line remains.
                            arrowSeries.Format.Line.EndArrowheadStyle = Microsoft.Office.Core.MsoArrowheadStyle.msoArrowheadTriangle;
                            arrowSeries.Format.Line.EndArrowheadLength = Microsoft.Office.Core.MsoArrowheadLength.msoArrowheadShort;
                            arrowSeries.Format.Line.EndArrowheadWidth = Microsoft.Office.Core.MsoArrowheadWidth.msoArrowheadNarrow;
                            arrowSeries.Format.Line.BeginArrowheadStyle = Microsoft.Office.Core.MsoArrowheadStyle.msoArrowheadNone;
                        }
                        catch { }
                        
                        // Add label & Data Labels
                        int pointToLabel = dlg.LineStyle == default(Dialogs.GrowthArrowLineStyle) ? 3 : (dlg.LineStyle == Dialogs.GrowthArrowLineStyle.Angled ? 2 : 1);
                        // The zero value of the style enum labels point 3, Angled labels point 2,
                        // and any other style labels point 1. The clamp keeps the index within the
                        // path, so a 3 on a two-point path becomes 2. On a five-point path, point
                        // 3 is the midpoint at centerX.
                        if (pointToLabel > arrowX.Length) pointToLabel = arrowX.Length;
                        
                        try
                        {
                            var point = arrowSeries.Points(pointToLabel) as Microsoft.Office.Interop.Excel.Point;
                            if (point != null)
                            {
                                point.HasDataLabel = true;
                                var dataLabel = point.DataLabel;
                                dataLabel.ShowValue = true;
                                dataLabel.ShowCategoryName = false;
                                dataLabel.ShowSeriesName = false;
                                
                                string formattedVal;
                                double lbl = arrow.GrowthRate;
                                // For a linked arrow, the caption uses the helper cell's current
                                // value when it is a number, otherwise the dialog's rate. The
                                // caption is fixed text, so it does not follow later changes to
                                // the linked cell.
                                if (arrow.IsLinkedToCell)
                                {
                                    try
                                    {
                                        object cellVal = (helperSheet.Cells[(headerRow + 2), yValuesStartCol] as Microsoft.Office.Interop.Excel.Range).get_Value(Type.Missing);
                                        if (cellVal is double dDoub)
                                        {
                                            lbl = dDoub;
                                        }
                                    }
                                    catch { }
                                }
                                
                                // Rates are fractions: 0.123 becomes CAGR 12.3% and -0.05 becomes
                                // CAGR (5.0%).
                                if (lbl >= 0)
                                    formattedVal = "CAGR " + (lbl * 100).ToString("0.0") + "%";
                                else
                                    formattedVal = "CAGR (" + Math.Abs(lbl * 100).ToString("0.0") + "%)";
                                
                                dataLabel.Caption = formattedVal;
                                dataLabel.Position = XlDataLabelPosition.xlLabelPositionCenter;
                                
                                try
                                {
                                    // Any LabelShape string other than the three listed keeps the
                                    // label's current shape.
                                    switch (dlg.LabelShape)
                                    {
                                        case "Rectangle": dataLabel.Format.AutoShapeType = Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle; break;
                                        case "Rounded rectangle": dataLabel.Format.AutoShapeType = Microsoft.Office.Core.MsoAutoShapeType.msoShapeRoundedRectangle; break;
                                        case "Oval": dataLabel.Format.AutoShapeType = Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval; break;
                                    }
                                }
                                catch { }
                                
                                try
                                {
                                    // A filled label uses the line color as its background with
                                    // white text. An unfilled label keeps its font color unless
                                    // MatchLineColor asks for the line color.
                                    if (dlg.LabelFill)
                                    {
                                        dataLabel.Format.Fill.Solid();
                                        dataLabel.Format.Fill.ForeColor.RGB = ColorToRgb(dlg.LineColor);
                                        dataLabel.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                        dataLabel.Font.Color = ColorToRgb(System.Drawing.Color.White);
                                    }
                                    else
                                    {
                                        dataLabel.Format.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                                        if (dlg.MatchLineColor)
                                            dataLabel.Font.Color = ColorToRgb(dlg.LineColor);
                                    }
                                }
                                catch { }
                                
                                try
                                {
                                    if (dlg.LabelBorder)
                                    {
                                        dataLabel.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                        dataLabel.Format.Line.ForeColor.RGB = ColorToRgb(dlg.LineColor);
                                    }
                                    else
                                    {
                                        dataLabel.Format.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                                    }
                                }
                                catch { }
                                
                                dataLabel.Font.Size = 8;
                                dataLabel.Font.Bold = dlg.FontBold;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    
                    // Set axis settings on all arrows
                    try
                    {
                        // Calculate max value over all arrows
                        double overallMaxy = 0;
                        // The new maximum is computed over every arrow in the dialog, including
                        // any skipped above. Each arrow contributes its highest bar in range plus
                        // offset plus height.
                        foreach (var ar in dlg.Arrows)
                        {
                            int minIdx = Math.Min(ar.StartPeriod - 1, ar.EndPeriod - 1);
                            int maxIdx = Math.Max(ar.StartPeriod - 1, ar.EndPeriod - 1);
                            double maxInRange = 0;
                            for (int w = minIdx; w <= maxIdx && w < yValues.Count; w++)
                            {
                                if (yValues[w] > maxInRange) maxInRange = yValues[w];
                            }
                            double localMax = maxInRange + dlg.ArrowOffset + dlg.ArrowHeight;
                            if (localMax > overallMaxy) overallMaxy = localMax;
                        }
                        
                        // Leave 15% headroom above the highest arrow
                        double newMaxY = Math.Max(overallMaxY, overallMaxy * 1.15);
                        
                        // Scale primary axis
                        var primaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                        // The axis never shrinks here. With a maximum of 40 and an arrow top of
                        // 45, 45 × 1.15 = 51.75 becomes the new maximum; with a maximum of 60, it
                        // stays 60.
                        primaryValueAxis.MinimumScale = overallMinY; // Ensures the data bars still start from the baseline!
                        primaryValueAxis.MaximumScale = newMaxY;       // Gives breathing room for the text and arrows
                        
                        // Configure and hide secondary axis
                        var secondaryValueAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlSecondary);
                        // The secondary value axis gets the same bounds as the primary, so the XY
                        // arrow points line up with the bars. Its labels, ticks, line and title
                        // are hidden.
                        secondaryValueAxis.MinimumScale = overallMinY;
                        secondaryValueAxis.MaximumScale = newMaxY;
                        secondaryValueAxis.HasTitle = false;
                        secondaryValueAxis.TickLabels.NumberFormat = ";;;"; // Hide labels
                        secondaryValueAxis.MajorTickMark = XlTickMark.xlTickMarkNone;
                        secondaryValueAxis.MinorTickMark = XlTickMark.xlTickMarkNone;
                        try
                        {
                            secondaryValueAxis.Border.LineStyle = XlLineStyle.xlLineStyleNone;
                        }
                        catch { }
                        
                        // Secondary category axis
                        var secondaryCatAxis = (Microsoft.Office.Interop.Excel.Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlSecondary);
                        secondaryCatAxis.MinimumScale = 0.5;
                        // Secondary X runs from 0.5 to pointCount + 0.5, so period k sits at the
                        // center of category k. With 5 points the range is 0.5 to 5.5, and period
                        // 1 falls over the first bar.
                        secondaryCatAxis.MaximumScale = pointCount + 0.5;
                        secondaryCatAxis.TickLabels.NumberFormat = ";;;";
                        secondaryCatAxis.MajorTickMark = XlTickMark.xlTickMarkNone;
                        secondaryCatAxis.MinorTickMark = XlTickMark.xlTickMarkNone;
                        secondaryCatAxis.HasTitle = false;
                        try
                        {
                            secondaryCatAxis.Border.LineStyle = XlLineStyle.xlLineStyleNone;
                        }
                        catch { }
                        
                        // Try to hide the secondary category axis completely
                        try
                        {
                            // After scaling, the secondary X axis is deleted if Excel allows it.
                            // If deletion fails, the axis stays but is hidden by the settings
                            // above.
                            secondaryCatAxis.Delete();
                        }
                        catch { }
                    }
                    catch { }
                    
                    // The normal path restores the saved calculation and screen-updating modes.
                    _excelApp.Calculation = prevCalc;
                    _excelApp.ScreenUpdating = prevScreenUpdate;
                }
            }
            catch (Exception)
            {
                // After an unexpected error, the modes are set to screen updating on and automatic
                // calculation, not to the values saved earlier.
                try
                {
                    _excelApp.ScreenUpdating = true;
                }
                catch { }
                try
                {
                    _excelApp.Calculation = XlCalculation.xlCalculationAutomatic;
                }
                catch { }
            }
        }

        // Gets or creates the Velrinex helper data sheet
        private Microsoft.Office.Interop.Excel.Worksheet GetOrCreateHelperSheet(
            Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            // Returns an existing sheet named VelrinexData, matched by exact, case-sensitive
            // string comparison. Otherwise a new sheet is added after the last one.
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in workbook.Worksheets)
            {
                if (ws.Name == "VelrinexData")
                    return ws;
            }
            
            bool prevScreen = _excelApp.ScreenUpdating;
            // Events are turned off so adding and reactivating sheets does not run workbook or
            // sheet event handlers. The finally block restores both settings even if Add or the
            // rename fails.
            bool prevEvents = _excelApp.EnableEvents;
            _excelApp.ScreenUpdating = false;
            _excelApp.EnableEvents = false;
            
            Microsoft.Office.Interop.Excel.Worksheet helper = null;
            try
            {
                // Adding a worksheet makes it active, so the previously active sheet is
                // reactivated to keep the user where they were.
                object activeSheetBefore = _excelApp.ActiveSheet;
                
                helper = workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]) as Microsoft.Office.Interop.Excel.Worksheet;
                helper.Name = "VelrinexData";
                // The tab color is a light gray converted to OLE form by ColorTranslator.
                helper.Tab.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(200, 200, 200));
                
                if (activeSheetBefore != null)
                {
                    try
                    {
                        ((Microsoft.Office.Interop.Excel.Worksheet)activeSheetBefore).Activate();
                    }
                    catch { }
                }
            }
            finally
            {
                _excelApp.ScreenUpdating = prevScreen;
                _excelApp.EnableEvents = prevEvents;
            }
            
            return helper;
        }
        
        // Finds the chart's source worksheet
        private Microsoft.Office.Interop.Excel.Worksheet FindChartSourceWorksheet(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                // An embedded chart reports the sheet under its top-left cell, and that value is
                // returned even when it is null. A chart sheet, or a failure, falls back to the
                // active sheet if it is a worksheet, otherwise null.
                if (chart.Parent is Microsoft.Office.Interop.Excel.ChartObject chartObj)
                {
                    var ws = chartObj.TopLeftCell?.Worksheet;
                    return ws;
                }
            }
            catch { }
            
            try
            {
                var activeWs = _excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                return activeWs;
            }
            catch { }
            
            return null;
        }
        
        // Finds the starting row for helper data below the chart's source data
        private int FindHelperRowInsertPoint(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                var series = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
                if (series != null)
                {
                    string formula = series.Formula;
                    
                    // Every absolute row number in the first series' formula counts.
                    // =SERIES(Sheet1!$B$1,Sheet1!$A$2:$A$6,Sheet1!$B$2:$B$6,1) yields 1, 2, 6, 2
                    // and 6, so the maximum is 6 and the method returns 8. The trailing plot-order
                    // number has no $ and is ignored.
                    var matches = System.Text.RegularExpressions.Regex.Matches(formula, @"\$(\d+)");
                    int maxDataRow = 0;
                    
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        int rowNum = int.Parse(m.Groups[1].Value);
                        if (rowNum > maxDataRow)
                        {
                            maxDataRow = rowNum;
                        }
                    }
                    
                    if (maxDataRow > 0)
                    {
                        return maxDataRow + 2; // Leave 1 row of padding
                    }
                }
            }
            catch { }
            
            // Without a row reference, such as a series of literal values, returns two rows below
            // the worksheet's used range: used rows 3 to 10 give 3 + 8 + 2 = 13.
            return ws.UsedRange.Row + ws.UsedRange.Rows.Count + 2;
        }
        
        // Finds the first column referenced in the chart's first series
        private int FindChartDataStartColumn(Microsoft.Office.Interop.Excel.Worksheet ws, Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                var series = chart.SeriesCollection(1) as Microsoft.Office.Interop.Excel.Series;
                if (series != null)
                {
                    string formula = series.Formula;
                    
                    // Takes the first $letters$ in the formula, which is the first absolute cell
                    // reference and is often the series-name cell. In the formula above that is
                    // $B$1, giving 2. Letters convert as base 26 with A = 1, so AB is 1 × 26 + 2 =
                    // 28. With no match, 2 is returned.
                    var m = System.Text.RegularExpressions.Regex.Match(formula, @"\$([A-Z]+)\$");
                    if (m.Success)
                    {
                        string colLetter = m.Groups[1].Value;
                        int colIdx = 0;
                        foreach (char ch in colLetter)
                        {
                            colIdx = colIdx * 26 + (ch - 'A' + 1);
                        }
                        return colIdx;
                    }
                }
            }
            catch { }
            
            return 2;
        }
        

        public void SmartPlotOrder(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                if (chart == null || chart.SeriesCollection().Count == 0) return;
                
                int seriesCount = chart.SeriesCollection().Count;
                for (int i = 1; i <= seriesCount; i++)
                {
                    try
                    {
                        _ = chart.SeriesCollection(i) as Microsoft.Office.Interop.Excel.Series;
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }
        

        // Opens the dialog for moving the chart's data labels
        public void MoveDataLabels(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                if (chart == null) return;
                
                // The dialog receives the chart and does the work; this method only opens it
                // modally, disposes it and swallows any error.
                using (var dlg = new Dialogs.MoveDataLabelsDialog(chart))
                {
                    dlg.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
        }
        
        // ExportChartAsSVG stub: copies the chart as a picture
        public void ExportChartAsSVG(Microsoft.Office.Interop.Excel.Chart chart, string destinationApp)
        {
            try
            {
                if (chart == null) return;
                
                // CopyPicture places the chart on the clipboard as a picture drawn as on screen,
                // at printer size. Nothing else is done with the copy here.
                chart.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture, XlPictureAppearance.xlPrinter);
            }
            catch (Exception)
            {
            }
        }

        // ExportChartAsEMF stub: copies the chart as a picture
        public void ExportChartAsEMF(Microsoft.Office.Interop.Excel.Chart chart, string destinationApp)
        {
            try
            {
                if (chart == null) return;
                
                // Same clipboard copy as ExportChartAsSVG.
                chart.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlPicture, XlPictureAppearance.xlPrinter);
            }
            catch (Exception)
            {
            }
        }

        // Helper to resize chart based on standard preset size name
        public void ApplyStandardSize(Microsoft.Office.Interop.Excel.Chart chart, string sizeName)
        {
            try
            {
                if (chart == null) return;
                
                // Get the ChartObject parent container
                Microsoft.Office.Interop.Excel.ChartObject chartObj = null;
                try
                {
                    chartObj = chart.Parent as Microsoft.Office.Interop.Excel.ChartObject;
                }
                catch { }
                
                // Only embedded charts have a ChartObject to resize; a chart sheet gets an
                // information box instead.
                if (chartObj == null)
                {
                    MessageBox.Show("Cannot resize a chart sheet. This only works on embedded charts.", "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                double width, height;
                // Sizes are in points. A null or unrecognized name gives 480 × 290, the size
                // InsertQuickChart creates. Matching is case-insensitive, so Large and LARGE both
                // give 720 × 440.
                switch (sizeName?.ToLower() ?? "default")
                {
                    case "small":
                        width = 250;
                        height = 150;
                        break;
                    case "large":
                        width = 720;
                        height = 440;
                        break;
                    case "presentation":
                        width = 960;
                        height = 540;
                        break;
                    default:
                        width = 480;
                        height = 290;
                        break;
                }
                
                try 
                { 
                    chart.Deselect();
                } 
                catch { }
                
                try
                {
                    // If resizing with screen updating off fails, screen updating is turned back
                    // on, the chart object is selected and the resize is tried again; a second
                    // failure is reported. On both paths, screen updating ends up on.
                    _excelApp.ScreenUpdating = false;
                    chartObj.Width = width;
                    chartObj.Height = height;
                    _excelApp.ScreenUpdating = true;
                }
                catch
                {
                    _excelApp.ScreenUpdating = true;
                    try
                    {
                        chartObj.Select(false);
                        chartObj.Width = width;
                        chartObj.Height = height;
                    }
                    catch (Exception ex2)
                    {
                        MessageBox.Show("Could not resize chart: " + ex2.Message, "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error applying standard size: " + ex.Message, "Velrinex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Helper to match the chart's width or height to the current cell selection
        public void MatchSizeToSelection(Microsoft.Office.Interop.Excel.Chart chart, bool matchWidth)
        {
            try
            {
                if (chart == null) return;
                
                // Get the ChartObject parent container
                Microsoft.Office.Interop.Excel.ChartObject chartObj = null;
                try
                {
                    chartObj = chart.Parent as Microsoft.Office.Interop.Excel.ChartObject;
                }
                catch { }
                
                if (chartObj == null) return;
                
                // Get the user's current range selection in Excel
                var selRange = _excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                // Returns without change when the selection is not a cell range, such as a
                // selected chart or shape.
                if (selRange == null) return;
                
                // Only one dimension changes, to the selection's size in points. The other keeps
                // its value, so the aspect ratio is not preserved.
                if (matchWidth)
                {
                    double newWidth = selRange.Width;
                    chartObj.Width = newWidth;
                }
                else
                {
                    double newHeight = selRange.Height;
                    chartObj.Height = newHeight;
                }
            }
            catch (Exception)
            {
            }
        }

        // Helper to define what kind of chart type is used
        private XlChartType GetChartType(string chartType)
        {
            string type = chartType?.ToLower() ?? "column";
            
            // Lowercased names map to interop types, and null or unrecognized names give clustered
            // column. stock maps to high-low-close, which expects three series in high, low, close
            // order.
            return type switch
            {
                "column" => XlChartType.xlColumnClustered,
                "bar" => XlChartType.xlBarClustered,
                "line" => XlChartType.xlLine,
                "area" => XlChartType.xlAreaStacked,
                "pie" => XlChartType.xlPie,
                "scatter" => XlChartType.xlXYScatter,
                "stock" => XlChartType.xlStockHLC,
                "surface" => XlChartType.xlSurface,
                _ => XlChartType.xlColumnClustered
            };
        }
        
        // Create sample data for chart
        private void CreateSampleData(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            try
            {
                // Add some sample headers and data
                worksheet.Range["A1"].Value = "Month";
                worksheet.Range["B1"].Value = "Sales";
                
                // Add sample data (5 months of sales)
                string[] months = { "Jan", "Feb", "Mar", "Apr", "May" };
                // The header goes in row 1 and month i in row i + 2, so the sample fills A1:B6.
                // Write errors are swallowed.
                int[] sales = { 10000, 12500, 15000, 13200, 18000 };
                
                for (int i = 0; i < months.Length; i++)
                {
                    worksheet.Range[$"A{i + 2}"].Value = months[i];
                    worksheet.Range[$"B{i + 2}"].Value = sales[i];
                }
            }
            catch (Exception)
            {
            }
        }
        
        // Recolors the chart from the active palette, shifting the starting color by one on each call
        public void CycleChartColor(Microsoft.Office.Interop.Excel.Chart chart)
        {
            try
            {
                if (chart == null) return;
                
                var paletteManager = Globals.ThisAddIn?.ColorPalette;
                if (paletteManager?.CurrentPalette?.Colors == null || paletteManager.CurrentPalette.Colors.Count == 0)
                    return;
                var paletteColors = paletteManager.CurrentPalette.Colors;
                
                int seriesCount;
                try
                {
                    seriesCount = chart.SeriesCollection().Count;
                }
                catch
                {
                    return;
                }
                
                if (seriesCount == 0) return;
                
                // The shared offset moves before coloring, so the first call on a new service
                // starts at palette slot 1, not 0; with four colors, successive calls start at 1,
                // 2, 3 and 0. The offset is one value for the whole service, so cycling one chart
                // also shifts where the next chart's cycle starts. It is reduced modulo the
                // current palette size.
                _chartColorOffset = (_chartColorOffset + 1) % paletteColors.Count;
                
                for (int i = 1; i <= seriesCount; i++)
                {
                    try
                    {
                        var series = chart.SeriesCollection(i) as Microsoft.Office.Interop.Excel.Series;
                        if (series == null) continue;
                        
                        // Series i uses slot (offset + i - 1) % count, then skips NOFILL entries
                        // as ApplyPaletteToChart does. With offset 2 and four colors, series 1
                        // gets slot 2 and series 3 gets slot 0.
                        int paletteIndex = (_chartColorOffset + (i - 1)) % paletteColors.Count;
                        string hex = paletteColors[paletteIndex].Color;
                        for (int guard = 0; hex != null && hex.Equals("NOFILL", StringComparison.OrdinalIgnoreCase) && guard < paletteColors.Count; guard++)
                        {
                            paletteIndex = (paletteIndex + 1) % paletteColors.Count;
                            hex = paletteColors[paletteIndex].Color;
                        }
                        if (string.IsNullOrEmpty(hex) || hex.Equals("NOFILL", StringComparison.OrdinalIgnoreCase))
                            continue;
                        
                        int oleColor = HexToOleColor(hex);
                        series.Format.Fill.ForeColor.RGB = oleColor;
                        
                        try
                        {
                            // Line and scatter types also get the color on their line and markers,
                            // each marker setter tried on its own.
                            if (IsLineOrScatterType(chart.ChartType))
                            {
                                series.Format.Line.ForeColor.RGB = oleColor;
                                try { series.MarkerForegroundColor = oleColor; } catch { }
                                try { series.MarkerBackgroundColor = oleColor; } catch { }
                            }
                        }
                        catch { /* Best effort formatting */ }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
