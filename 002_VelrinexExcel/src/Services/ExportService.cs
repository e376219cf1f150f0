using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Velrinex.Core.Utilities;

namespace Velrinex.Excel.Services
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Handles exporting Excel data to PowerPoint and other applications
    /// </summary>
    public partial class ExportService
    {
        private readonly Excel.Application _excelApp;

        // PowerPoint paste special constants
        private const int ppPasteEnhancedMetafile = 2;
        /// <summary>
        /// PowerPoint enum values are kept as plain ints because PowerPoint is reached late-bound
        /// as object. msoTrue is -1, the Office tri-state true.
        /// </summary>
        private const int ppPasteBitmap = 1;
        private const int ppPasteOLEObject = 10;
        private const int ppPasteDefault = 0;
        private const int msoTrue = -1;
        private const int msoFalse = 0;
        private const int ppViewNormal = 9;
        private const int ppSelectionText = 3;
        private const int ppSelectionShapes = 2;

        /// <summary>
        /// Constructor - receives the Excel application instance (no static reference)
        /// </summary>
        public ExportService(Excel.Application excelApp)
        {
            // Every export reads from this instance, so a null one is rejected here rather than at
            // first use.
            _excelApp = excelApp ?? throw new ArgumentNullException(nameof(excelApp));
        }

        /// <summary>
        /// Export selected range as image
        /// </summary>
        public void ExportRangeAsImage(Excel.Range range, string destinationApp)
        {
            if (range == null)
            {
                MessageBox.Show("No range selected.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Build ACE link metadata (if workbook is saved)
            var linkMeta = BuildLinkMetadata(range, "IMAGE");
            
            // Copy range as picture
            CopyRangeAsPicture(range);
            
            // Paste to destination
            if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
            {
                // The clipboard was filled by CopyRangeAsPicture just above. linkMeta may be null
                // for an unsaved workbook, in which case the image is pasted without link data.
                PasteImageToPowerPoint(linkMeta);
            }
            else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
            {
                PasteToWord();
            }
        }

        /// <summary>
        /// Export row(s) as an editable PowerPoint table with live link metadata
        /// </summary>
        public void ExportRangeAsTable(Excel.Range range, string destinationApp)
        {
            if (range == null)
            {
                MessageBox.Show("No range selected.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Build ACE link metadata
            var linkMeta = BuildLinkMetadata(range, "TABLE");
            // Workbook must be saved to create a native table — no picture fallback with metadata
            if (linkMeta == null)
            {
                MessageBox.Show(
                    "The workbook must be saved before creating a linked table.\n\n" +
                    "Please save the workbook first, then try again.",
                    "Velrinex - Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Always native table for TABLE format
            linkMeta["FT_NativeTable"] = "true";

            // Unlike the image path, PowerPoint gets no clipboard copy here, so nothing this
            // method does touches the clipboard on that branch.
            if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
            {
                // Native path reads range directly — no clipboard intermediary
                PasteNativeTableToPowerPoint(range, linkMeta);
            }
            else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
            {
                // Word has no native-table path here, so a TABLE export arrives in Word as a
                // picture.
                CopyRangeAsPicture(range);
                PasteToWord();
            }
        }

        /// <summary>
        /// Export selected cell as text into PowerPoint (Copy Text behavior)
        /// Can be re-formatted in PowerPoint after insertion
        /// </summary>
        public void ExportRangeAsText(Excel.Range range, string destinationApp)
        {
            if (range == null)
            {
                MessageBox.Show("No range selected.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Get text from first cell, normalized to Office-safe straight typography
            string cellText = "";
            try
            {
                // Text is the cell's displayed, formatted string. If reading or casting it fails,
                // the raw Value is tried next. If both fail, cellText stays empty and the empty
                // check below stops the export.
                cellText = CellTextNormalizer.Normalize((string)range.Cells[1, 1].Text);
            }
            catch
            {
                try
                {
                    cellText = CellTextNormalizer.Normalize(range.Cells[1, 1].Value?.ToString() ?? "");
                }
                catch { }
            }

            if (string.IsNullOrEmpty(cellText))
            {
                MessageBox.Show("Selected cell is empty.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Build ACE link metadata — linked text refreshes on refresh if file is still active.
            var linkMeta = BuildLinkMetadata(range, "TEXT");
            // Choosing Yes continues with linkMeta still null, so InsertTextIntoPowerPoint must
            // accept a null dictionary and insert plain text. The Word branch never uses the
            // metadata.
            if (linkMeta == null)
            {
                // Ask the user — do not silently degrade
                var choice = MessageBox.Show(
                    "The workbook must be saved to create a refreshable link.\n\n" +
                    "Insert the text now without a link (it won't refresh automatically)?",
                    "Velrinex - Export",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (choice != DialogResult.Yes) return;
            }

            if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
            {
                InsertTextIntoPowerPoint(cellText, linkMeta);
            }
            else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
            {
                // Clipboard.SetText rejects an empty string, but the empty check above guarantees
                // there is text here.
                Clipboard.SetText(cellText);
                PasteToWord();
            }
        }

        /// <summary>
        /// Export chart as linked graphic with metadata for refresh capability
        /// Embeds ACE link payload so the picture can be refreshed from source workbook
        /// </summary>
        public void ExportChartAsGraphic(Excel.Chart chart, string destinationApp)
        {
            if (chart == null)
            {
                MessageBox.Show("No chart selected.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Build ACE link metadata
            var linkMeta = BuildChartLinkMetadata(chart);

            // Workbook must be saved to create a linked chart
            if (linkMeta == null)
            {
                MessageBox.Show(
                    "The workbook must be saved before creating a linked chart.\n\n" +
                    "Please save the workbook first, then try again.",
                    "Velrinex - Export",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // If the chart is embedded in a Worksheet as a ChartObject, copy that; otherwise copy the chart/chart area
            try
            {
                // A chart embedded in a worksheet has a ChartObject parent. A chart sheet's parent
                // is the workbook, so the else branch handles chart sheets.
                var chartObj = chart.Parent as Excel.ChartObject;
                if (chartObj != null)
                {
                    chartObj.Copy();
                }
                else
                {
                    chart.ChartArea.Copy();
                }
            }
            catch (Exception)
            {
                // Fallback to a picture copy if the object copy fails
                try
                {
                    var chartObj = chart.Parent as Excel.ChartObject;
                    if (chartObj != null)
                    {
                        chartObj.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlPicture);
                    }
                    else
                    {
                        // Chart is on its own sheet; copy via chart object
                        ((Excel._Chart)chart).CopyPicture(Excel.XlPictureAppearance.xlScreen,
                                                           Excel.XlCopyPictureFormat.xlPicture,
                                                           Excel.XlPictureAppearance.xlPrinter);
                    }
                    // This is the picture fallback, so it goes through the image paste rather than
                    // PasteChartToPowerPoint. It returns here so the chart paste below does not
                    // also run.
                    if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
                    {
                        PasteImageToPowerPoint(linkMeta);
                    }
                    else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
                    {
                        PasteToWord();
                    }
                    return;
                }
                catch (Exception exFallback)
                {
                    MessageBox.Show("Could not copy the chart.\n\n"
                        + exFallback.Message,
                        "Velrinex - Export",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }
            }

            // Paste to destination with metadata
            if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
            {
                PasteChartToPowerPoint(linkMeta);
            }
            else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
            {
                PasteToWord();
            }
        }

        /// <summary>
        /// Export as embedded workbook to PowerPoint (editable Excel object)
        /// </summary>
        public void ExportAsEmbeddedWorkbook(Excel.Range range, string destinationApp)
        {
            if (range == null)
            {
                MessageBox.Show("No range selected.", "Velrinex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Copy range
            range.Copy();

            // Paste as OLE object in destination
            if (string.Equals(destinationApp, "PowerPoint", StringComparison.OrdinalIgnoreCase))
            {
                // The clipboard holds the plain range copy made just above, which the PowerPoint
                // side pastes as an OLE object.
                PasteEmbeddedToPowerPoint();
            }
            else if (string.Equals(destinationApp, "Word", StringComparison.OrdinalIgnoreCase))
            {
                PasteToWord();
            }
        }

        private Dictionary<string, string> BuildLinkMetadata(Excel.Range range, string exportFormat)
        {
            try
            {
                var ws = range.Worksheet;
                var wb = ws.Parent as Excel.Workbook;
                // An empty Path means the workbook has never been saved to disk. Any exception
                // below also returns null, so callers cannot tell a COM failure from an unsaved
                // workbook and will show the save prompt either way.
                if (wb == null || string.IsNullOrEmpty(wb.Path))
                {
                    return null; // workbook not saved - no link possible
                }

                // "N" formatting gives 32 hex digits with no dashes, and the first 8 are kept,
                // producing an id like "FTLink_3f2a9c1b". Uniqueness is not checked against ids
                // already in the destination.
                var linkId = "FTLink_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                return new Dictionary<string, string>
                {
                    { "FT_LinkId", linkId },
                    { "FT_SourcePath", wb.FullName },
                    { "FT_SourceFileName", wb.Name },
                    // Also store workbook path separately for robust Windows path handling when FullName is odd
                    { "FT_SourcePathAlt", wb.Path },
                    { "FT_SourceSheet", ws.Name },
                    { "FT_SourceRange", range.get_Address(false, false, Excel.XlReferenceStyle.xlA1) },
                    { "FT_ExportFormat", exportFormat },
                    { "FT_LastRefresh", DateTime.UtcNow.ToString("O") }
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Dictionary<string, string> BuildChartLinkMetadata(Excel.Chart chart)
        {
            try
            {
                // For Chart objects, the parent is typically the Workbook (for chart sheets) 
                // or the Worksheet (for embedded chart objects)
                Excel.Workbook wb = null;
                string sheetName = "";
                string rangeAddress = "";

                // If this is an embedded chart, get the ChartObject to find its parent
                var chartObj = chart.Parent as Excel.ChartObject;
                if (chartObj != null)
                {
                    // Embedded chart - get worksheet from ChartObject parent
                    var ws = chartObj.Parent as Excel.Worksheet;
                    // If the ChartObject's parent is not a worksheet, wb stays null and the method
                    // returns null as if unsaved.
                    wb = ws?.Parent as Excel.Workbook;
                    sheetName = ws?.Name ?? "";
                    // For embedded charts, FT_SourceRange holds the ChartObject's name rather than
                    // a cell address. Anything that reads it back must treat it that way for CHART
                    // links.
                    rangeAddress = chartObj.Name;
                }
                else
                {
                    // Chart sheet (separate chart object)
                    wb = chart.Parent as Excel.Workbook;
                    sheetName = chart.Name;
                    // This marker stands in for a range address on chart sheets, where sheetName
                    // is the chart's own name.
                    rangeAddress = "[ChartSheet]";
                }

                if (wb == null || string.IsNullOrEmpty(wb.Path))
                {
                    return null; // workbook not saved - no link possible
                }

                // This uses the same 8-hex-digit scheme as range links, with a distinct prefix, so
                // chart ids and range ids cannot match each other.
                var linkId = "FTChart_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                return new Dictionary<string, string>
                {
                    { "FT_LinkId", linkId },
                    { "FT_SourcePath", wb.FullName },
                    { "FT_SourceFileName", wb.Name },
                    { "FT_SourcePathAlt", wb.Path },
                    { "FT_SourceSheet", sheetName },
                    { "FT_SourceRange", rangeAddress },
                    { "FT_ExportFormat", "CHART" },
                    { "FT_LastRefresh", DateTime.UtcNow.ToString("O") }
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void CopyRangeAsPicture(Excel.Range range)
        {
            // Try highest quality first (printer-ready). If it fails due to environment or workbook state, fall back.
            try
            {
                // The attempts run from best to worst quality: printer picture, screen picture,
                // printer bitmap, then screen bitmap. Each one returns on the first success.
                range.CopyPicture(Excel.XlPictureAppearance.xlPrinter, Excel.XlCopyPictureFormat.xlPicture);
                return;
            }
            catch { /* try next */ }

            try
            {
                // Screen appearance can succeed when printer render is unavailable
                range.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlPicture);
                return;
            }
            catch { /* try next */ }

            try
            {
                // Bitmap fallback with printer appearance
                range.CopyPicture(Excel.XlPictureAppearance.xlPrinter, Excel.XlCopyPictureFormat.xlBitmap);
                return;
            }
            catch { /* try next */ }

            try
            {
                range.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
                return;
            }
            catch (Exception ex)
            {
                // Only the last failure is reported. Callers in this file do not catch it, so it
                // propagates out of ExportRangeAsImage and the Word table path.
                throw new ApplicationException("Could not copy the selection as an image.\n\n" + ex.Message, ex);
            }
        }

        private object GetPowerPointApp()
        {
            try
            {
                // This only attaches to a PowerPoint instance that is already running and never
                // starts one. A null return means the user has already been told, so callers must
                // stop without showing a second message.
                return Marshal.GetActiveObject("PowerPoint.Application");
            }
            catch (COMException)
            {
                MessageBox.Show("Microsoft PowerPoint is not open.\n\nPlease open a PowerPoint presentation first, then try again.",
                                "Velrinex - Export to PowerPoint",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return null;
            }
        }
    }
}
