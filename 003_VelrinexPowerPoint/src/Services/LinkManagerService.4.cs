/*
 * Refreshes the Excel-linked text spans on one PowerPoint shape. Link descriptors come from
 * indexed tag entries, and the top-left cell of each source range is read from the workbook. Each
 * stored span is then replaced through ReplaceLinkedRange, working from the highest start position
 * down. New positions, lengths and values go back into the shape's tags, and the first replacement
 * failure is rethrown as a LinkRefreshException only after every link has been processed and
 * saved.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using MSO = Microsoft.Office.Core;
using Newtonsoft.Json;
using Velrinex.PowerPoint.Models;
using Xml = System.Xml;

namespace Velrinex.PowerPoint.Services
{
    public class LinkManagerService
    {
        /// <summary>
        /// allTags is searched with upper-case keys for indices 0 to linkCount-1; an index with no
        /// sheet or range is skipped and the scan continues.
        /// </summary>
        private void RefreshMultiTextLinks(Shape shape, Excel.Workbook workbook, Dictionary<string, string> allTags, int linkCount)
        {
            bool hasTextFrame = (shape.HasTextFrame == MSO.MsoTriState.msoTrue);
            bool hasTable = (shape.HasTable == MSO.MsoTriState.msoTrue);
            if (!hasTextFrame && !hasTable)
            {
                throw new System.ApplicationException("Shape has no text frame or table for text link refresh.");
            }

            // Each entry keeps its original tag index, so results are written back to the right
            // slot even when earlier indices were skipped.
            var links = new List<(int index, string sourceWorksheet, string sourceRange, int textStart, int textLength, int tableRow, int tableCol, string lastValue, int paragraphIndex)>();
            for (int i = 0; i < linkCount; i++)
            {
                string tagFormat = $"FT_TEXTLINK_{i}_";
                string srcSheet = GetIndexedTagValue(allTags, tagFormat + "SOURCESHEET");
                string srcRange = GetIndexedTagValue(allTags, tagFormat + "SOURCERANGE");
                int tStart = 0;
                int tLen = 0;
                int tRow = 0;
                int tCol = 0;
                int paraIndex = -1;
                // TryParse writes 0 on failure, so a missing or non-numeric tag yields 0, and that
                // includes the paragraph index.
                int.TryParse(GetIndexedTagValue(allTags, tagFormat + "TEXTSTART"), out tStart);
                int.TryParse(GetIndexedTagValue(allTags, tagFormat + "TEXTLENGTH"), out tLen);
                int.TryParse(GetIndexedTagValue(allTags, tagFormat + "TABLEROW"), out tRow);
                int.TryParse(GetIndexedTagValue(allTags, tagFormat + "TABLECOL"), out tCol);
                int.TryParse(GetIndexedTagValue(allTags, tagFormat + "PARAGRAPHINDEX"), out paraIndex);
                string lastVal = GetIndexedTagValue(allTags, tagFormat + "LASTVALUE");

                if (!string.IsNullOrEmpty(srcSheet) && !string.IsNullOrEmpty(srcRange))
                {
                    links.Add((i, srcSheet, srcRange, tStart, tLen, tRow, tCol, lastVal, paraIndex));
                }
            }

            if (links.Count == 0)
            {
                throw new System.ApplicationException("No valid indexed text links found on shape.");
            }

            // All cell values are read before any text is changed; newValues shares its positions
            // with links.
            string[] newValues = new string[links.Count];
            for (int i = 0; i < links.Count; i++)
            {
                var l = links[i];
                dynamic dynSheet = workbook.Sheets[l.sourceWorksheet];
                dynamic dynRange = dynSheet.Range[l.sourceRange];

                string val = "";
                try
                {
                    // Text gives the cell's displayed, formatted text, with raw Value as the
                    // fallback; if both throw, the value stays empty and is still used for
                    // replacement. Only cell [1,1] is read, even for a multi-cell range.
                    val = Velrinex.Core.Utilities.CellTextNormalizer.Normalize((string)dynRange.Cells[1, 1].Text);
                }
                catch
                {
                    try
                    {
                        val = Velrinex.Core.Utilities.CellTextNormalizer.Normalize(dynRange.Cells[1, 1].Value?.ToString());
                    }
                    catch { }
                }
                newValues[i] = val;
            }

            var processingOrder = new List<int>();
            for (int i = 0; i < links.Count; i++) processingOrder.Add(i);
            // Descending start order: with links at 10 and 40 in the same text, replacing 40 first
            // means growing it from 3 to 8 characters leaves 10 where it was, whereas the reverse
            // order would leave a stale 40 for a span now at 45.
            processingOrder.Sort((a, b) =>
            {
                var linkB = links[b];
                return linkB.textStart.CompareTo(links[a].textStart);
            });

            int[] resultStarts = new int[links.Count];
            int[] resultLengths = new int[links.Count];
            Exception firstFailure = null;
            int firstFailureIndex = -1;

            foreach (int orderIdx in processingOrder)
            {
                var l = links[orderIdx];
                // A start or length of 0 marks an unset span; such links are not touched and keep
                // their stored start and length.
                if (l.textStart > 0 && l.textLength > 0)
                {
                    object targetRange;
                    // A table cell is used only when both row and column are positive and the
                    // shape has a table; otherwise the whole text frame is the target.
                    if (l.tableRow > 0 && l.tableCol > 0 && hasTable)
                    {
                        targetRange = shape.Table.Cell(l.tableRow, l.tableCol).Shape.TextFrame.TextRange;
                    }
                    else
                    {
                        targetRange = shape.TextFrame.TextRange;
                    }

                    try
                    {
                        var (newStart, newLen) = ReplaceLinkedRange(targetRange, l.textStart, l.textLength, l.lastValue, newValues[orderIdx], l.paragraphIndex);
                        resultStarts[orderIdx] = newStart;
                        resultLengths[orderIdx] = newLen;
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure is kept, and the loop goes on so the remaining
                        // links are still refreshed.
                        if (firstFailure == null)
                        {
                            firstFailure = ex;
                            firstFailureIndex = l.index;
                        }
                        resultStarts[orderIdx] = l.textStart;
                        resultLengths[orderIdx] = l.textLength;
                    }
                }
                else
                {
                    resultStarts[orderIdx] = l.textStart;
                    resultLengths[orderIdx] = l.textLength;
                }
            }

            // Tags are rewritten for every link, failed ones included. Each old name is deleted
            // before Add, and every step swallows its own error so one bad tag does not stop the
            // rest.
            for (int i = 0; i < links.Count; i++)
            {
                var l = links[i];
                string prefix = $"FT_TextLink_{l.index}_";
                try { shape.Tags.Delete(prefix + "TextStart"); } catch { }
                try { shape.Tags.Delete(prefix + "TextLength"); } catch { }
                try { shape.Tags.Delete(prefix + "LastValue"); } catch { }
                try { shape.Tags.Add(prefix + "TextStart", resultStarts[i].ToString()); } catch { }
                try { shape.Tags.Add(prefix + "TextLength", resultLengths[i].ToString()); } catch { }
                try { shape.Tags.Add(prefix + "LastValue", newValues[i]); } catch { }
                try { shape.Tags.Add(prefix + "LastRefresh", DateTime.UtcNow.ToString("O")); } catch { }
            }

            // The exception is raised only after the tags are saved, so the links that succeeded
            // keep their updated positions.
            if (firstFailure != null)
            {
                var failedLink = links.Find(l => l.index == firstFailureIndex);
                throw new Velrinex.PowerPoint.Models.LinkRefreshException(firstFailureIndex, failedLink.sourceWorksheet, failedLink.sourceRange, firstFailure.Message, firstFailure);
            }
            // The shape-level timestamp is written only when every replacement succeeded; if Add
            // throws, the tag is deleted and Add is tried once more.
            try { shape.Tags.Add("FT_LastRefresh", DateTime.UtcNow.ToString("O")); } catch {
                try { shape.Tags.Delete("FT_LastRefresh"); } catch {}
                try { shape.Tags.Add("FT_LastRefresh", DateTime.UtcNow.ToString("O")); } catch {}
            }
        }

        /// <summary>
        /// A missing key returns an empty string, which callers handle through IsNullOrEmpty and a
        /// failed TryParse.
        /// </summary>
        private string GetIndexedTagValue(Dictionary<string, string> tags, string key)
        {
            if (!tags.ContainsKey(key))
            {
                return "";
            }
            return tags[key];
        }
    }
}
