using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Velrinex.Excel.Services
{
    public partial class ExportService
    {
        /// <summary>
        /// Puts text into the active PowerPoint slide: it writes into the current text selection,
        /// or into a new centred textbox if there is none. When linkMeta is given, it records the
        /// link as shape tags, stored as numbered entries so one shape can hold several text links.
        /// The method returns quietly when no application or slide is found. Any other failure
        /// outside the inner catches is shown to the user in a message box.
        /// </summary>
        private void InsertTextIntoPowerPoint(string text, Dictionary<string, string> linkMeta = null)
        {
            dynamic powerPointApp = GetPowerPointApp();
            if (powerPointApp == null) return;

            try
            {
                dynamic currentSlide = GetCurrentSlide(powerPointApp);
                if (currentSlide == null) return;

                dynamic targetShape = null;
                // Stays -1 unless the selection path reads a start position, so a new textbox
                // never gets position tags.
                int insertedStart = -1;
                int insertedLength = 0;

                try
                {
                    dynamic selection = powerPointApp.ActiveWindow.Selection;
                    // 3 is PowerPoint's text-selection type. For any other selection, targetShape
                    // stays null and a new textbox is made below.
                    if ((int)selection.Type == 3)
                    {
                        dynamic textRange = selection.TextRange;
                        int count = 0;
                        try { count = (int)textRange.Length; } catch { }
                        // A non-empty selection is overwritten. Its Start is read before the write
                        // so it marks where the new text begins.
                        if (count > 0)
                        {
                            try { insertedStart = (int)textRange.Start; } catch { }
                            textRange.Text = text;
                            insertedLength = text.Length;
                        }
                        else
                        {
                            // With only a caret and no selected characters, the text is inserted
                            // there. The returned range gives the real start and length.
                            dynamic insertedRange = textRange.InsertAfter(text);
                            try
                            {
                                insertedStart = (int)insertedRange.Start;
                                insertedLength = (int)insertedRange.Length;
                            }
                            catch { }
                        }
                        // Errors in this whole block are swallowed, so a failed selection read
                        // falls through to the textbox path.
                        try { targetShape = selection.ShapeRange[1]; } catch { }
                    }
                }
                catch { }

                int rowIndex = 0;
                int colIndex = 0;
                if (targetShape != null)
                {
                    try
                    {
                        // -1 is the Office true value. The scan is row-major and stops at the
                        // first cell whose text contains the inserted text, so a partial match
                        // also counts.
                        if ((int)targetShape.HasTable == -1)
                        {
                            dynamic table = targetShape.Table;
                            int rowCount = (int)table.Rows.Count;
                            int colCount = (int)table.Columns.Count;
                            for (int row = 1; row <= rowCount && rowIndex == 0; row++)
                            {
                                for (int col = 1; col <= colCount && rowIndex == 0; col++)
                                {
                                    try
                                    {
                                        dynamic cellText = table.Cell(row, col).Shape.TextFrame.TextRange.Text;
                                        if (cellText != null && ((string)cellText).Contains(text))
                                        {
                                            rowIndex = row;
                                            colIndex = col;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }

                if (targetShape == null)
                {
                    float slideWidth = (float)powerPointApp.ActivePresentation.PageSetup.SlideWidth;
                    float slideHeight = (float)powerPointApp.ActivePresentation.PageSetup.SlideHeight;
                    // The box is 60% of the slide width, capped at 400 points, and centred. For
                    // example, on a 960×540 slide, boxW = min(576, 400) = 400, left = 280 and top
                    // = 250.
                    float boxW = Math.Min(slideWidth * 0.6f, 400f);
                    float boxH = 40f;
                    float left = (slideWidth - boxW) / 2f;
                    float top = (slideHeight - boxH) / 2f;
                    targetShape = currentSlide.Shapes.AddTextbox(Orientation: 1, Left: left, Top: top, Width: boxW, Height: boxH);
                    targetShape.TextFrame.TextRange.Text = text;
                    // Lets the box resize itself to fit the text.
                    targetShape.TextFrame.AutoSize = 1;
                }

                if (targetShape != null && linkMeta != null)
                {
                    try
                    {
                        int existingLinkCount = 0;
                        bool handledText = false;
                        try
                        {
                            // An existing FT_TextLinkCount tag, matched without case, gives how
                            // many indexed links the shape already holds.
                            int tagCount = (int)targetShape.Tags.Count;
                            for (int i = 1; i <= tagCount; i++)
                            {
                                if (((string)targetShape.Tags.Name(i)).ToUpperInvariant() == "FT_TEXTLINKCOUNT")
                                {
                                    int.TryParse((string)targetShape.Tags.Value(i), out existingLinkCount);
                                    handledText = true;
                                    break;
                                }
                            }

                            // With no count tag, a shape whose single link has the TEXT export
                            // format is moved to the indexed layout first and counted as one link.
                            // Any other format leaves the count at 0.
                            if (!handledText)
                            {
                                for (int i = 1; i <= tagCount; i++)
                                {
                                    if (((string)targetShape.Tags.Name(i)).ToUpperInvariant() == "FT_EXPORTFORMAT")
                                    {
                                        string fmt = (string)targetShape.Tags.Value(i);
                                        if (!string.Equals(fmt, "TEXT", StringComparison.OrdinalIgnoreCase))
                                            break;
                                        MigrateSingleTextLinkToIndexed(targetShape);
                                        existingLinkCount = 1;
                                        handledText = true;
                                        break;
                                    }
                                }
                            }
                        }
                        catch { }

                        int prevLinkCountIdx = existingLinkCount;
                        int maxParaIdxAlignment = 0;
                        try
                        {
                            // Counts paragraph breaks (carriage return or vertical tab) before the
                            // 1-based insertedStart to get a 0-based paragraph index. For example,
                            // with "A\rB\rC" and insertedStart 5, the limit is 4 and two breaks
                            // are found, so the index is 2.
                            if (targetShape.HasTextFrame == -1 && insertedStart > 0)
                            {
                                string af = (string)targetShape.TextFrame.TextRange.Text ?? "";
                                int limit = Math.Min(af.Length, insertedStart - 1);
                                for (int ai = 0; ai < limit; ai++)
                                {
                                    if (af[ai] == '\r' || af[ai] == (char)11) maxParaIdxAlignment++;
                                }
                            }
                        }
                        catch { }

                        // Only a shape with no earlier link gets the flat FT_* tags as well,
                        // mirroring the first indexed entry.
                        if (prevLinkCountIdx == 0 && !handledText)
                        {
                            foreach (var kv in linkMeta)
                                targetShape.Tags.Add(kv.Key, kv.Value);
                            if (insertedStart > 0)
                            {
                                targetShape.Tags.Add("FT_TextStart", insertedStart.ToString());
                                targetShape.Tags.Add("FT_TextLength", insertedLength.ToString());
                                targetShape.Tags.Add("FT_LastValue", text);
                                targetShape.Tags.Add("FT_ParagraphIndex", maxParaIdxAlignment.ToString());
                            }
                        }

                        // New entries take the next free index. For example, a shape with
                        // FT_TextLinkCount 2 gets FT_TextLink_2_* tags, and the count becomes 3.
                        string baseKey = $"FT_TextLink_{prevLinkCountIdx}_";
                        // If any of these six linkMeta keys is missing, the indexer throws and the
                        // surrounding catch ends tagging. Tags written before that point stay on
                        // the shape, and the count is not updated.
                        targetShape.Tags.Add(baseKey + "LinkId", linkMeta["FT_LinkId"]);
                        targetShape.Tags.Add(baseKey + "SourcePath", linkMeta["FT_SourcePath"]);
                        targetShape.Tags.Add(baseKey + "SourceSheet", linkMeta["FT_SourceSheet"]);
                        targetShape.Tags.Add(baseKey + "SourceRange", linkMeta["FT_SourceRange"]);
                        targetShape.Tags.Add(baseKey + "ExportFormat", linkMeta["FT_ExportFormat"]);
                        targetShape.Tags.Add(baseKey + "LastRefresh", linkMeta["FT_LastRefresh"]);
                        if (insertedStart > 0)
                        {
                            targetShape.Tags.Add(baseKey + "TextStart", insertedStart.ToString());
                            targetShape.Tags.Add(baseKey + "TextLength", insertedLength.ToString());
                            targetShape.Tags.Add(baseKey + "LastValue", text);
                            targetShape.Tags.Add(baseKey + "ParagraphIndex", maxParaIdxAlignment.ToString());
                        }

                        // Set only when the table scan above found a cell. The location is written
                        // both as shape-wide tags and under this link's index.
                        if (rowIndex > 0 && colIndex > 0)
                        {
                            targetShape.Tags.Add("FT_TableRow", rowIndex.ToString());
                            targetShape.Tags.Add("FT_TableCol", colIndex.ToString());
                            targetShape.Tags.Add(baseKey + "TableRow", rowIndex.ToString());
                            targetShape.Tags.Add(baseKey + "TableCol", colIndex.ToString());
                        }

                        // Written last, so it only advances after every tag for this link has been
                        // added.
                        targetShape.Tags.Add("FT_TextLinkCount", (prevLinkCountIdx + 1).ToString());
                    }
                    catch (Exception) { }
                }

                // Brings PowerPoint to the front once insertion and tagging are done.
                powerPointApp.Activate();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inserting text to PowerPoint: {ex.Message}", "Velrinex - Export to PowerPoint", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
