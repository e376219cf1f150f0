/*
 * Inserts a target slide's 1-based position as plain text at the user's text cursor or selection
 * in PowerPoint, then records that insertion as a numbered group of tags on the shape holding the
 * text. The steps run in a fixed order: validate the target slide, require a text-edit selection,
 * write the number, resolve the host shape, work out which paragraph received it, read the shape's
 * entry counter, and write the entry tags followed by the incremented counter.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace Velrinex.PowerPoint.Services
{
    public class LinkManagerService
    {
        public void InsertPageReference(Application pptApp, Microsoft.Office.Interop.PowerPoint.Slide targetSlide)
        {
            if (pptApp == null) throw new ArgumentNullException(nameof(pptApp));
            if (targetSlide == null) throw new ArgumentNullException(nameof(targetSlide));

            // Read the target slide's id/index directly (exact id for navigation).
            int targetSlideIndex = 0;
            int targetSlideId = 0;
            try { targetSlideIndex = targetSlide.SlideIndex; } catch { }
            try { targetSlideId = targetSlide.SlideID; } catch { }
            // A failed read leaves its value at 0, so an unreadable index or id ends up here as an
            // error rather than being stored.
            if (targetSlideIndex <= 0 || targetSlideId == 0)
                throw new ApplicationException("Could not read SlideID/SlideIndex from the target slide.");

            string displayNumber = targetSlideIndex.ToString();

            // Resolve the host text from the active selection only.
            dynamic selectionObj;
            try
            {
                selectionObj = pptApp.ActiveWindow.Selection;
            }
            catch
            {
                throw new ApplicationException("No active PowerPoint selection. Click in a text box first.");
            }

            // Require literal text-in-shape edit mode (ppSelectionText = 3).
            int selectionType;
            try { selectionType = (int)selectionObj.Type; }
            catch { throw new ApplicationException("Cannot read the active selection."); }
            // Any other selection kind, such as a whole shape or slide, is rejected before any
            // text is changed.
            if (selectionType != 3)
                throw new ApplicationException("Place the cursor inside a text box before inserting a page reference.");

            dynamic textRange = selectionObj.TextRange;
            int printedStart = -1;   // 1-based index of the printed number
            int hostTextLength = 0;
            int selectedLength = 0;
            try { selectedLength = (int)textRange.Length; } catch { }
            // When text is selected, its start is read before the selection is replaced by the
            // number. With no selection, the start and length come from the range that the insert
            // returns, and if reading them fails the start stays -1.
            if (selectedLength > 0)
            {
                try { printedStart = (int)textRange.Start; } catch { }
                textRange.Text = displayNumber;
                hostTextLength = displayNumber.Length;
            }
            else
            {
                // Nothing selected: insert at the caret.
                dynamic insertedRange = textRange.InsertAfter(displayNumber);
                try
                {
                    printedStart = (int)insertedRange.Start;
                    hostTextLength = (int)insertedRange.Length;
                }
                catch { }
            }

            dynamic hostShape = null;
            // ShapeRange is 1-based, so this takes the first shape in the selection.
            try { hostShape = selectionObj.ShapeRange[1]; } catch { }
            if (hostShape == null)
                throw new ApplicationException("Could not resolve the host shape for the page reference.");

            // Paragraph ordinal of the printed number (0-based).
            int paraIndex = 0;
            try
            {
                if (hostShape.HasTextFrame == MsoTriState.msoTrue && printedStart > 0)
                {
                    string hostText = (string)hostShape.TextFrame.TextRange.Text ?? "";
                    // Counts carriage returns and vertical tabs before the number's 0-based
                    // offset. For example, with text "Ab\rCd" and a start of 5, characters 0 to 3
                    // contain one '\r', giving paragraph 1. A start of -1 skips counting and
                    // leaves 0.
                    for (int i = 0; i < Math.Min(hostText.Length, printedStart - 1); i++)
                        if (hostText[i] == '\r' || hostText[i] == (char)11) paraIndex++;
                }
            }
            catch { }

            // Existing per-shape ref count via a tag; default 0 if missing.
            int refCount = 0;
            try
            {
                int tc = (int)hostShape.Tags.Count;
                for (int i = 1; i <= tc; i++)
                {
                    // The name is uppercased before comparing, so the lookup ignores case.
                    if (((string)hostShape.Tags.Name(i)).ToUpperInvariant() == "FT_PAGEREFCOUNT")
                    {
                        // A missing or non-numeric counter leaves refCount at 0, so entries start
                        // at index 0.
                        int.TryParse((string)hostShape.Tags.Value(i), out refCount);
                        break;
                    }
                }
            }
            catch { }
            int entryIndex = refCount;
            // For example, a stored count of "2" gives the prefix "FT_PageRef_2_", and the counter
            // is then saved as 3.
            string prefix = string.Format("FT_PageRef_{0}_", entryIndex);

            // Each tag write is attempted separately, so one failure does not stop the later
            // writes.
            try { hostShape.Tags.Add(prefix + "TargetSlideID", targetSlideId.ToString()); } catch { }
            try { hostShape.Tags.Add(prefix + "TextStart", printedStart.ToString()); } catch { }
            try { hostShape.Tags.Add(prefix + "TextLength", hostTextLength.ToString()); } catch { }
            try { hostShape.Tags.Add(prefix + "LastValue", displayNumber); } catch { }
            try { hostShape.Tags.Add(prefix + "ParagraphIndex", paraIndex.ToString()); } catch { }
            try { hostShape.Tags.Add(prefix + "DisplayMode", "number"); } catch { }
            // UTC (ISO-8601 Z)
            try { hostShape.Tags.Add(prefix + "InsertedAt", DateTime.UtcNow.ToString("O")); } catch { }
            // The counter is written after the entry's own tags, which moves the next insertion on
            // to a fresh prefix.
            try { hostShape.Tags.Add("FT_PageRefCount", (entryIndex + 1).ToString()); } catch { }
        }
    }
}
