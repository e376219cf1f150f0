/*
 * Refreshes one linked text shape on a PowerPoint slide from an Excel workbook, reading every link
 * setting from the shape's tag dictionary. A shape that records more than one text link is passed
 * to RefreshMultiTextLinks. Otherwise, the first cell of the source range supplies normalized
 * text. That text either replaces a tracked character span through ReplaceLinkedRange or replaces
 * the whole text. The new span position, length and value are then written back to the tags, so
 * the next refresh finds the updated span.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Excel;

using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using XlShape = Microsoft.Office.Interop.Excel.Shape;
using Excel = Microsoft.Office.Interop.Excel;
using Velrinex.Core.Utilities;

namespace Velrinex.PowerPoint.Services
{
    public partial class LinkManagerService
    {

        /// <summary>
        /// Refresh a single-link text shape (or a table-cell text shape).
        /// </summary>
        private void RefreshTextLink(PptShape oldShape, Excel.Workbook workbook, Dictionary<string, string> tags)
        {
            // A missing or unparsable count leaves linkCount at 0, which takes the single-link
            // path below.
            int linkCount = 0;
            if (tags.ContainsKey("FT_TextLinkCount")) int.TryParse(tags["FT_TextLinkCount"], out linkCount);

            if (linkCount > 1)
            {
                RefreshMultiTextLinks(oldShape, workbook, tags, linkCount);
                return;
            }

            // Resolve source range/cell
            string sheetName = tags.ContainsKey("FT_SourceSheet") ? tags["FT_SourceSheet"] : "";
            string rangeRef = tags.ContainsKey("FT_SourceRange") ? tags["FT_SourceRange"] : "";
            if (string.IsNullOrEmpty(sheetName) || string.IsNullOrEmpty(rangeRef))
                throw new System.ApplicationException("Text link missing FT_SourceSheet or FT_SourceRange tags.");

            // A sheet or range lookup failure is not caught in this method.
            dynamic sheet = workbook.Sheets[sheetName];
            dynamic sourceRange = sheet.Range[rangeRef];
            string textValue = "";
            try
            {
                // Only the top-left cell is read, even for a multi-cell range. Text gives the
                // displayed, formatted value, and Value is the fallback when reading Text fails.
                textValue = CellTextNormalizer.Normalize((string)sourceRange.Cells[1, 1].Text);
            }
            catch
            {
                // If both reads fail, textValue stays empty, so the linked text is replaced with
                // an empty string.
                try { textValue = CellTextNormalizer.Normalize(sourceRange.Cells[1, 1].Value?.ToString()); }
                catch { }
            }

            // Determine target TextRange on the old shape
            int tableRow = 0;
            int tableCol = 0;
            // Row and column default to 0 when absent, and 0 means the shape is not a table-cell
            // link.
            if (tags.ContainsKey("FT_TableRow")) int.TryParse(tags["FT_TableRow"], out tableRow);
            if (tags.ContainsKey("FT_TableCol")) int.TryParse(tags["FT_TableCol"], out tableCol);

            TextRange oldTextRange = null;
            // A table cell is used only when both indices are positive and the shape really has a
            // table. Otherwise the shape's own text frame is used.
            if (tableRow > 0 && tableCol > 0 && oldShape.HasTable == MsoTriState.msoTrue)
            {
                try { oldTextRange = oldShape.Table.Cell(tableRow, tableCol).Shape.TextFrame.TextRange; }
                catch (Exception ex) { throw new System.ApplicationException($"Could not access table cell [{tableRow},{tableCol}]: {ex.Message}"); }
            }
            else if (oldShape.HasTextFrame == MsoTriState.msoTrue)
            {
                oldTextRange = oldShape.TextFrame.TextRange;
            }

            if (oldTextRange != null)
            {
                int textStart = 0;
                int textLength = 0;
                int paraIndex = -1;
                string lastValue = "";
                if (tags.ContainsKey("FT_TextStart")) int.TryParse(tags["FT_TextStart"], out textStart);
                if (tags.ContainsKey("FT_TextLength")) int.TryParse(tags["FT_TextLength"], out textLength);
                if (tags.ContainsKey("FT_ParagraphIndex")) int.TryParse(tags["FT_ParagraphIndex"], out paraIndex);
                if (tags.ContainsKey("FT_LastValue")) lastValue = tags["FT_LastValue"] ?? "";

                // A missing or zero start or length selects whole-text replacement instead of span
                // replacement.
                if (textStart > 0 && textLength > 0)
                {
                    // The previous value and paragraph index are passed along with the stored
                    // span, and the returned start and length describe where the new text now
                    // sits.
                    var (newStart, newLength) = ReplaceLinkedRange(
                        oldTextRange, textStart, textLength, lastValue, textValue, paraIndex);

                    // Update metadata on old shape so refresh can be repeated idempotently
                    try
                    { oldShape.Tags.Delete("FT_TextStart"); }
                    catch { }
                    // Each tag delete and add is wrapped separately, so one failing call does not
                    // stop the remaining tag updates.
                    try
                    { oldShape.Tags.Delete("FT_TextLength"); }
                    catch { }
                    try
                    { oldShape.Tags.Delete("FT_LastValue"); }
                    catch { }
                    try
                    { oldShape.Tags.Add("FT_TextStart", newStart.ToString()); }
                    catch { }
                    try
                    { oldShape.Tags.Add("FT_TextLength", newLength.ToString()); }
                    catch { }
                    try
                    { oldShape.Tags.Add("FT_LastValue", textValue); }
                    catch { }

                    // Canonical indexed metadata for Format Painter preservation.
                    try
                    { oldShape.Tags.Add("FT_TextLink_0_TextStart", newStart.ToString()); }
                    catch { }
                    // The indexed copies are added under link index 0 without deleting them first.
                    try
                    { oldShape.Tags.Add("FT_TextLink_0_TextLength", newLength.ToString()); }
                    catch { }
                    try
                    { oldShape.Tags.Add("FT_TextLink_0_LastValue", textValue); }
                    catch { }
                }
                else
                {
                    // Fallback: replace entire text content
                    oldTextRange.Text = textValue;
                }
            }
            else
            {
                // Reached when neither a usable table cell nor a text frame exists.
                throw new System.ApplicationException("Shape '" + oldShape.Name + "' has no accessible TextFrame or table cell for text refresh.");
            }

            // Update refresh timestamp
            try { oldShape.Tags.Add("FT_LastRefresh", DateTime.UtcNow.ToString("O")); }
            catch
            {
                // If adding the timestamp fails, the old tag is deleted and the add is retried
                // once. The timestamp uses the round-trip UTC "O" format.
                try { oldShape.Tags.Delete("FT_LastRefresh"); }
                catch { }
                try { oldShape.Tags.Add("FT_LastRefresh", DateTime.UtcNow.ToString("O")); }
                catch { }
            }
        }

    }
}
