/*
 * Adds and maintains add-in content in PowerPoint presentations through COM interop, and strips or
 * hides content before a deck is shared. It builds a tagged agenda slide from sections or slide
 * titles, and stamps slides with a coloured label. It inserts grouped sticky-memo and tombstone
 * graphics and hands progress, rating and status shapes to TurboShapeService. It also cleans a
 * deck according to the options on a prepare-to-share dialog, toggles a reversible redaction mode
 * whose saved state lives in shape and presentation tags, and saves a copy under the next "_vN"
 * file name. Every Slide and Shape obtained from PowerPoint is released with
 * Marshal.ReleaseComObject in finally blocks, and errors on single shapes or slides are swallowed
 * so one bad object does not stop the whole pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;
using Velrinex.PowerPoint.Dialogs;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Presentation automation service for PowerPoint operations
    /// </summary>
    public class PresentationAutomationService
    {
        /// <summary>
        /// Tag names let later runs find the shapes and slides this service created. Agenda, body,
        /// pages and title tags are matched against the value "1", while the stamp tag stores the
        /// stamp text so stamps of different kinds can be told apart.
        /// </summary>
        private const string AgendaSlideTag = "FT_Agenda";
        private const string AgendaBodyTag = "FT_AgendaBody";
        private const string AgendaPagesTag = "FT_AgendaPages";
        private const string AgendaTitleTag = "FT_AgendaTitle";
        private const string StampTag = "FT_Stamp";
        private const string StickyMemoTag = "FT_StickyMemo";
        private const string TombstoneTag = "FT_Tombstone";

        /// <summary>
        /// Finds or creates the agenda slide, rebuilds its entries, then writes them into two
        /// tagged text columns. Because the body and page shapes are found again by tag, repeated
        /// calls update the same agenda rather than adding new ones. Any failure is rethrown as an
        /// ApplicationException that wraps the original exception.
        /// </summary>
        public void SyncAgenda(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException("presentation");

            Slide agendaSlide = null;
            try
            {
                agendaSlide = FindAgendaSlide(presentation);
                if (agendaSlide == null)
                    agendaSlide = CreateAgendaSlide(presentation);

                // The agenda slide's current index is passed so that the title-based fallback does
                // not list the agenda as one of its own entries.
                List<AgendaEntry> entries = CollectAgendaEntries(presentation, agendaSlide.SlideIndex);
                // A placeholder entry with Page 0 keeps the columns from being empty, and Page 0
                // leaves its row in the page column blank.
                if (entries.Count == 0)
                    entries.Add(new AgendaEntry { Title = "(No sections or titled slides found)", Page = 0 });

                WriteAgendaBody(presentation, agendaSlide, entries);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error syncing agenda: " + ex.Message, ex);
            }
            finally
            {
                // The agenda slide is either the object returned by FindAgendaSlide or a newly
                // added slide, and this method owns it in both cases, so it is released here.
                if (agendaSlide != null)
                    Marshal.ReleaseComObject(agendaSlide);
            }
        }

        /// <summary>
        /// Walks every slide and keeps the first one whose agenda tag equals "1". The continue
        /// skips the release so that the returned object stays alive for the caller, who must
        /// release it, while every other slide enumerated is released at once. It returns null when
        /// no slide carries the tag.
        /// </summary>
        private static Slide FindAgendaSlide(Presentation presentation)
        {
            Slide found = null;
            foreach (Slide slide in presentation.Slides)
            {
                if (found == null)
                {
                    bool isAgenda = false;
                    // Reading a tag can throw, and a failure is treated as "not the agenda".
                    try { isAgenda = slide.Tags[AgendaSlideTag] == "1"; } catch { }
                    if (isAgenda)
                    {
                        found = slide;
                        continue;
                    }
                }
                Marshal.ReleaseComObject(slide);
            }
            return found;
        }

        /// <summary>
        /// Inserts a Title Only slide at position 2 when the deck already has at least one slide,
        /// so it lands after the opening slide, or at position 1 when the deck is empty. It then
        /// tags the slide and writes "Agenda" into it.
        /// </summary>
        private static Slide CreateAgendaSlide(Presentation presentation)
        {
            int agendaIndex = presentation.Slides.Count >= 1 ? 2 : 1;
            Slide slide = presentation.Slides.Add(agendaIndex, PpSlideLayout.ppLayoutTitleOnly);
            try { slide.Tags.Add(AgendaSlideTag, "1"); } catch (Exception) { }

            bool titleSet = false;
            try
            {
                // The layout's title placeholder is used when it exists; otherwise, or if setting
                // its text fails, a separately styled text box stands in for it.
                if (slide.Shapes.HasTitle == MsoTriState.msoTrue)
                {
                    slide.Shapes.Title.TextFrame.TextRange.Text = "Agenda";
                    titleSet = true;
                }
            }
            catch (Exception) { }
            if (!titleSet)
            {
                Shape titleBox = null;
                try
                {
                    // 960 by 540 points is the fallback slide size used throughout this class
                    // whenever PageSetup cannot be read.
                    float slideWidth = 960f;
                    try { slideWidth = presentation.PageSetup.SlideWidth; } catch { }
                    // The box has 54-point side margins, so on a 960-point slide it is 852 points
                    // wide, starting 28 points from the top.
                    titleBox = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 54f, 28f, slideWidth - 108f, 44f);
                    titleBox.Name = AgendaTitleTag;
                    try { titleBox.Tags.Add(AgendaTitleTag, "1"); } catch { }
                    TextRange tr = titleBox.TextFrame.TextRange;
                    tr.Text = "Agenda";
                    tr.Font.Name = "Segoe UI";
                    tr.Font.Size = 28f;
                    tr.Font.Bold = MsoTriState.msoTrue;
                    // Ole(27, 58, 92) is the navy used by the agenda, the stamp colour table and
                    // the tombstone.
                    tr.Font.Color.RGB = Ole(27, 58, 92);
                }
                catch (Exception) { }
                finally { if (titleBox != null) Marshal.ReleaseComObject(titleBox); }
            }

            return slide;
        }

        /// <summary>
        /// Builds agenda rows from non-empty presentation sections first, using each section's
        /// first slide as its page. Only when that yields nothing does it fall back to one row per
        /// slide that has a non-blank title placeholder, skipping the agenda slide itself. The
        /// result can be empty, which the caller handles.
        /// </summary>
        private static List<AgendaEntry> CollectAgendaEntries(Presentation presentation, int agendaSlideIndex)
        {
            List<AgendaEntry> entries = new List<AgendaEntry>();

            SectionProperties sections = null;
            // Reading SectionProperties or its Count may throw; both failures are treated as "no
            // sections", and the slide-title pass runs instead.
            try { sections = presentation.SectionProperties; } catch { }
            if (sections != null)
            {
                int count = 0;
                try { count = sections.Count; } catch { }
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        // Sections that hold no slides are skipped because there is no page to
                        // point to.
                        if (sections.SlidesCount(i) <= 0) continue;
                        string name = sections.Name(i);
                        if (string.IsNullOrWhiteSpace(name))
                            name = "Section " + i;
                        entries.Add(new AgendaEntry { Title = name.Trim(), Page = sections.FirstSlide(i) });
                    }
                    catch (Exception) { }
                }
            }
            // If at least one section produced a row, titled slides are not consulted at all, so
            // the two sources are never mixed.
            if (entries.Count > 0) return entries;

            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    // The agenda slide is compared by index, which was captured before this loop
                    // ran.
                    if (slide.SlideIndex == agendaSlideIndex) continue;
                    if (slide.Shapes.HasTitle != MsoTriState.msoTrue) continue;
                    string title = null;
                    try { title = slide.Shapes.Title.TextFrame.TextRange.Text; } catch { }
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    entries.Add(new AgendaEntry { Title = title.Trim(), Page = slide.SlideIndex });
                }
                catch (Exception) { }
                finally { Marshal.ReleaseComObject(slide); }
            }
            return entries;
        }

        /// <summary>
        /// Lays out two side-by-side text boxes on the agenda slide: titles on the left and page
        /// numbers right-aligned on the right, one paragraph per entry in each. Existing tagged
        /// boxes are reused and resized, and missing ones are created, so a rerun replaces the text
        /// in place.
        /// </summary>
        private static void WriteAgendaBody(Presentation presentation, Slide agendaSlide, List<AgendaEntry> entries)
        {
            float slideWidth = 960f;
            float slideHeight = 540f;
            try
            {
                slideWidth = presentation.PageSetup.SlideWidth;
                slideHeight = presentation.PageSetup.SlideHeight;
            }
            catch { }

            // Height is 30 points per row plus 10, capped at the slide height minus 150 and never
            // below 40. On a 540-point slide, 5 entries give min(390, 160) = 160, while 20 entries
            // give min(390, 610) = 390.
            float bodyHeight = Math.Max(40f, Math.Min(slideHeight - 120f - 30f, entries.Count * 30f + 10f));

            StringBuilder titles = new StringBuilder();
            StringBuilder pages = new StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                // A carriage return is PowerPoint's paragraph separator, and both columns get one
                // per entry so row N of the titles lines up with row N of the pages.
                if (i > 0) { titles.Append('\r'); pages.Append('\r'); }
                titles.Append(entries[i].Title);
                // Entries with Page 0 add nothing here, which leaves an empty paragraph so the
                // following rows stay aligned.
                if (entries[i].Page > 0)
                    pages.Append(entries[i].Page);
            }

            Shape body = null, pagesShape = null;
            try
            {
                body = FindTaggedShape(agendaSlide, AgendaBodyTag);
                pagesShape = FindTaggedShape(agendaSlide, AgendaPagesTag);

                if (body == null)
                {
                    // The title column spans from 54 to slideWidth − 102. On a 960-point slide it
                    // runs from 54 to 858 and is 804 points wide, leaving room for the 48-point
                    // page column beside it.
                    body = agendaSlide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 54f, 120f, slideWidth - 108f - 48f, bodyHeight);
                    body.Name = AgendaBodyTag;
                    try { body.Tags.Add(AgendaBodyTag, "1"); } catch { }
                }
                if (pagesShape == null)
                {
                    // The page column starts where the title column ends. On a 960-point slide it
                    // is at 858 and 48 points wide, so it ends 54 points from the right edge,
                    // matching the left margin.
                    pagesShape = agendaSlide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, slideWidth - 54f - 48f, 120f, 48f, bodyHeight);
                    pagesShape.Name = AgendaPagesTag;
                    try { pagesShape.Tags.Add(AgendaPagesTag, "1"); } catch { }
                }
                // Reused boxes keep their old height unless it is reset here to match the current
                // entry count.
                try { body.Height = bodyHeight; pagesShape.Height = bodyHeight; } catch { }

                FormatAgendaColumn(body, titles.ToString(), PpParagraphAlignment.ppAlignLeft);
                FormatAgendaColumn(pagesShape, pages.ToString(), PpParagraphAlignment.ppAlignRight);
            }
            finally
            {
                if (body != null) Marshal.ReleaseComObject(body);
                if (pagesShape != null) Marshal.ReleaseComObject(pagesShape);
            }
        }

        /// <summary>
        /// Applies the shared agenda text style to one column. Word wrap and auto-size are turned
        /// off so a long title cannot wrap onto a second line and push its row out of step with the
        /// page column.
        /// </summary>
        private static void FormatAgendaColumn(Shape shape, string text, PpParagraphAlignment alignment)
        {
            TextFrame frame = shape.TextFrame;
            frame.WordWrap = MsoTriState.msoFalse;
            frame.AutoSize = PpAutoSize.ppAutoSizeNone;
            TextRange tr = frame.TextRange;
            tr.Text = text;
            tr.ParagraphFormat.Alignment = alignment;
            tr.Font.Name = "Segoe UI";
            tr.Font.Size = 16f;
            tr.Font.Bold = MsoTriState.msoFalse;
            tr.Font.Color.RGB = Ole(27, 58, 92);
            // Line spacing rules may not be settable on every text frame, so failure here is
            // ignored. The other formatting steps above are not guarded and will abort the sync if
            // they fail.
            try { tr.ParagraphFormat.LineRuleAfter = MsoTriState.msoTrue; tr.ParagraphFormat.SpaceAfter = 0.4f; } catch { }
        }

        /// <summary>
        /// Puts a bold, borderless text label near the top-right corner of a slide. A blank
        /// stampType becomes "STAMP", and any other value is trimmed and upper-cased, so "draft "
        /// becomes "DRAFT". An earlier stamp with the same text on that slide is removed first, so
        /// applying a stamp twice leaves one copy, while stamps with different text stay side by
        /// side.
        /// </summary>
        public void AddSlideStamp(Slide slide, string stampType)
        {
            if (slide == null)
                throw new ArgumentNullException("slide");

            Shape stamp = null;
            try
            {
                string stampText = string.IsNullOrWhiteSpace(stampType) ? "STAMP" : stampType.Trim().ToUpperInvariant();
                float slideWidth = 960f;
                try
                {
                    // The slide's Parent is cast to Presentation only to read the slide width; if
                    // the cast or the read fails, 960 is used.
                    Presentation pres = slide.Parent as Presentation;
                    if (pres != null) slideWidth = pres.PageSetup.SlideWidth;
                }
                catch { }

                RemoveExistingStamps(slide, stampText);

                // The 190-point box sits 18 points from the right edge. On a 960-point slide, left
                // = 960 − 208 = 752, and the value is clamped at 0 for slides narrower than 208
                // points.
                float left = Math.Max(0f, slideWidth - 190f - 18f);
                stamp = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, 14f, 190f, 32f);
                stamp.Name = "FT_Stamp_" + stampText;
                // The tag stores the normalised stamp text that RemoveExistingStamps compares
                // against later.
                try { stamp.Tags.Add(StampTag, stampText); } catch { }

                TextFrame frame = stamp.TextFrame;
                frame.WordWrap = MsoTriState.msoFalse;
                frame.AutoSize = PpAutoSize.ppAutoSizeNone;
                frame.MarginLeft = 0f;
                frame.MarginRight = 0f;
                frame.MarginTop = 0f;
                frame.MarginBottom = 0f;
                TextRange tr = frame.TextRange;
                tr.Text = stampText;
                tr.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignRight;
                tr.Font.Name = "Arial";
                tr.Font.Size = 20f;
                tr.Font.Bold = MsoTriState.msoTrue;
                tr.Font.Color.RGB = StampColor(stampText);

                stamp.Fill.Visible = MsoTriState.msoFalse;
                stamp.Line.Visible = MsoTriState.msoFalse;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error adding stamp: " + ex.Message, ex);
            }
            finally
            {
                if (stamp != null) Marshal.ReleaseComObject(stamp);
            }
        }

        /// <summary>
        /// Maps the normalised stamp text to a packed colour: grey for DRAFT, navy for INTERNAL,
        /// and red for every other value, including the default "STAMP".
        /// </summary>
        private static int StampColor(string stampText)
        {
            switch (stampText)
            {
                case "DRAFT": return Ole(128, 128, 128);
                case "INTERNAL": return Ole(27, 58, 92);
                default: return Ole(192, 0, 0);
            }
        }

        /// <summary>
        /// Deletes every shape whose stamp tag matches stampText, ignoring case. It counts down
        /// from the last shape because deleting a shape renumbers the shapes after it, and walking
        /// upward would skip one after each deletion.
        /// </summary>
        private static void RemoveExistingStamps(Slide slide, string stampText)
        {
            for (int i = slide.Shapes.Count; i >= 1; i--)
            {
                Shape s = null;
                try
                {
                    s = slide.Shapes[i];
                    string tag = null;
                    try { tag = s.Tags[StampTag]; } catch { }
                    if (!string.IsNullOrEmpty(tag) && string.Equals(tag, stampText, StringComparison.OrdinalIgnoreCase))
                        s.Delete();
                }
                catch { }
                finally { if (s != null) Marshal.ReleaseComObject(s); }
            }
        }

        /// <summary>
        /// Adds a yellow note to the active slide, built from a rounded body, a darker header strip
        /// and a text box with "Memo" and today's date. The three shapes are then grouped and the
        /// group is tagged. When no slide can be found, the user is told and nothing is inserted;
        /// the finally block still runs, with all references still null.
        /// </summary>
        public void InsertStickyMemo()
        {
            Slide slide = null;
            Shape body = null;
            Shape strip = null;
            Shape text = null;
            Shape groupShape = null;

            try
            {
                Microsoft.Office.Interop.PowerPoint.Application app = Globals.ThisAddIn.Application;
                slide = GetActiveSlide(app);
                if (slide == null)
                {
                    MessageBox.Show("Open a presentation and select a slide first.", "Velrinex");
                    return;
                }

                float width = 180f;
                float height = 120f;
                float left, top;
                // Passing true places the note in the top-right area when no shapes are selected;
                // otherwise it goes next to the selection.
                ResolveInsertPosition(app, width, height, true, out left, out top);

                // The first 8 hex characters of a new GUID make the shape names unique on the
                // slide, which Shapes.Range needs when it picks the group members by name.
                string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

                body = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRoundedRectangle,
                    left, top, width, height);
                body.Name = "FT_StickyMemo_Body_" + suffix;
                // The first adjustment of a rounded rectangle sets its corner rounding, and 0.05
                // gives small corners.
                try { body.Adjustments[1] = 0.05f; } catch { }
                body.Fill.Solid();
                body.Fill.ForeColor.RGB = Ole(255, 242, 178); // #FFF2B2
                body.Line.Visible = MsoTriState.msoTrue;
                body.Line.ForeColor.RGB = Ole(214, 195, 106); // #D6C36A
                body.Line.Weight = 0.75f;
                try { body.Shadow.Visible = MsoTriState.msoFalse; } catch { }
                try
                {
                    TextFrame bodyFrame = body.TextFrame;
                    bodyFrame.WordWrap = MsoTriState.msoTrue;
                    TextRange bodyText = bodyFrame.TextRange;
                    bodyText.Font.Name = "Segoe UI";
                    bodyText.Font.Size = 11f;
                    bodyText.Font.Color.RGB = Ole(0x00, 0x00, 0x00);
                }
                catch { }

                // The strip is inset 1.5 points on the top, left and right so that the body's
                // 0.75-point border stays visible around it.
                strip = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    left + 1.5f, top + 1.5f, width - 3f, 14f);
                strip.Name = "FT_StickyMemo_Strip_" + suffix;
                strip.Fill.Solid();
                strip.Fill.ForeColor.RGB = Ole(240, 222, 142); // #F0DE8E
                strip.Line.Visible = MsoTriState.msoFalse;
                try { strip.Shadow.Visible = MsoTriState.msoFalse; } catch { }

                // The text box starts 20 points below the top, clear of the 14-point strip, and
                // its height of height − 28 leaves an 8-point bottom margin.
                text = slide.Shapes.AddTextbox(
                    MsoTextOrientation.msoTextOrientationHorizontal,
                    left + 8f, top + 20f, width - 16f, height - 28f);
                text.Name = "FT_StickyMemo_Text_" + suffix;

                TextFrame frame = text.TextFrame;
                frame.WordWrap = MsoTriState.msoTrue;
                frame.AutoSize = PpAutoSize.ppAutoSizeNone;
                TextRange range = frame.TextRange;
                // Two paragraphs: a heading and today's date. The date is written with the "MMMM
                // d, yyyy" pattern, with the month name taken from the current culture.
                range.Text = "Memo\r" + DateTime.Today.ToString("MMMM d, yyyy");
                range.Font.Name = "Segoe UI";
                range.Font.Size = 9f;
                range.Font.Color.RGB = Ole(0x00, 0x00, 0x00);
                try
                {
                    range.Paragraphs(1, 1).Font.Bold = MsoTriState.msoTrue;
                    range.Paragraphs(2, 1).Font.Size = 8f;
                    range.Paragraphs(2, 1).Font.Color.RGB = Ole(0x00, 0x00, 0x00);
                }
                catch { }

                // Grouping uses the actual Name values read back from the shapes, so the names
                // passed match what PowerPoint stored.
                string[] memberNames = new string[] { body.Name, strip.Name, text.Name };
                groupShape = slide.Shapes.Range(memberNames).Group();
                groupShape.Name = "FT_StickyMemo_" + suffix;
                try { groupShape.Tags.Add(StickyMemoTag, "1"); } catch { }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error inserting sticky memo", ex);
            }
            finally
            {
                // The group and the three member shapes are separate COM references, and each is
                // released on its own, including on the error path.
                if (groupShape != null) Marshal.ReleaseComObject(groupShape);
                if (text != null) Marshal.ReleaseComObject(text);
                if (strip != null) Marshal.ReleaseComObject(strip);
                if (body != null) Marshal.ReleaseComObject(body);
                if (slide != null) Marshal.ReleaseComObject(slide);
            }
        }

        /// <summary>
        /// Inserts a framed deal-summary card onto the active slide. It is built from an outer
        /// border, a thin inner border, a centred five-paragraph placeholder text and a short
        /// divider line, all grouped and tagged. Unlike the memo, it is centred on the slide when
        /// no shapes are selected.
        /// </summary>
        public void InsertTombstone()
        {
            Slide slide = null;
            Shape outer = null;
            Shape inner = null;
            Shape text = null;
            Shape divider = null;
            Shape groupShape = null;

            try
            {
                Microsoft.Office.Interop.PowerPoint.Application app = Globals.ThisAddIn.Application;
                slide = GetActiveSlide(app);
                if (slide == null)
                {
                    MessageBox.Show("Open a presentation and select a slide first.", "Velrinex");
                    return;
                }

                float width = 200f;
                float height = 150f;
                float left, top;
                // With nothing selected on a 960 by 540 slide, this gives left = 380 and top =
                // 195.
                ResolveInsertPosition(app, width, height, false, out left, out top);

                string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);

                outer = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    left, top, width, height);
                outer.Name = "FT_Tombstone_Outer_" + suffix;
                outer.Fill.Solid();
                outer.Fill.ForeColor.RGB = Ole(255, 255, 255);
                outer.Line.Visible = MsoTriState.msoTrue;
                outer.Line.ForeColor.RGB = Ole(27, 58, 92); // navy
                outer.Line.Weight = 1.5f;
                try { outer.Shadow.Visible = MsoTriState.msoFalse; } catch { }

                // The inner rectangle is inset 4 points on every side and has no fill, which gives
                // a double-rule frame inside the white outer box.
                inner = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    left + 4f, top + 4f, width - 8f, height - 8f);
                inner.Name = "FT_Tombstone_Inner_" + suffix;
                inner.Fill.Visible = MsoTriState.msoFalse;
                inner.Line.Visible = MsoTriState.msoTrue;
                inner.Line.ForeColor.RGB = Ole(27, 58, 92);
                inner.Line.Weight = 0.5f;
                try { inner.Shadow.Visible = MsoTriState.msoFalse; } catch { }

                text = slide.Shapes.AddTextbox(
                    MsoTextOrientation.msoTextOrientationHorizontal,
                    left + 12f, top + 12f, width - 24f, height - 24f);
                text.Name = "FT_Tombstone_Text_" + suffix;

                TextFrame frame = text.TextFrame;
                frame.WordWrap = MsoTriState.msoTrue;
                frame.AutoSize = PpAutoSize.ppAutoSizeNone;
                try { frame.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle; } catch { }
                TextRange range = frame.TextRange;
                // Paragraphs in order: client name, description, an empty spacer, the value and
                // the month-year line. The Paragraphs(n, 1) calls below rely on this order.
                range.Text = "[Client Name]\r[Transaction Description]\r\r$[Value]\r[Month Year]";
                range.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                range.Font.Name = "Segoe UI";
                range.Font.Size = 9f;
                range.Font.Color.RGB = Ole(64, 64, 64);
                try
                {
                    TextRange run = range.Paragraphs(1, 1);
                    run.Font.Size = 12f;
                    run.Font.Bold = MsoTriState.msoTrue;
                    run.Font.Color.RGB = Ole(27, 58, 92);
                    // The empty third paragraph is made smaller so the gap between description and
                    // value is tighter than a full line.
                    range.Paragraphs(3, 1).Font.Size = 8f;
                    TextRange value = range.Paragraphs(4, 1);
                    value.Font.Size = 11f;
                    value.Font.Bold = MsoTriState.msoTrue;
                    value.Font.Color.RGB = Ole(27, 58, 92);
                    TextRange header = range.Paragraphs(5, 1);
                    header.Font.Size = 8f;
                    header.Font.Color.RGB = Ole(128, 128, 128);
                }
                catch { }

                // The 40-point divider is centred horizontally and sits 2 points below the card's
                // vertical middle. With left 380, width 200, top 195 and height 150, it runs from
                // x 460 to 500 at y 272.
                float dx = left + width / 2f;
                float dy = top + (height / 2f) + 2f;
                divider = slide.Shapes.AddLine(dx - 20f, dy, dx + 20f, dy);
                divider.Name = "FT_Tombstone_Divider_" + suffix;
                divider.Line.ForeColor.RGB = Ole(27, 58, 92);
                divider.Line.Weight = 0.75f;

                string[] memberNames = new string[] { outer.Name, inner.Name, text.Name, divider.Name };
                groupShape = slide.Shapes.Range(memberNames).Group();
                groupShape.Name = "FT_Tombstone_" + suffix;
                try { groupShape.Tags.Add(TombstoneTag, "1"); } catch { }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error inserting tombstone", ex);
            }
            finally
            {
                if (groupShape != null) Marshal.ReleaseComObject(groupShape);
                if (divider != null) Marshal.ReleaseComObject(divider);
                if (text != null) Marshal.ReleaseComObject(text);
                if (inner != null) Marshal.ReleaseComObject(inner);
                if (outer != null) Marshal.ReleaseComObject(outer);
                if (slide != null) Marshal.ReleaseComObject(slide);
            }
        }

        /// <summary>
        /// Packs red, green and blue into one integer with red in the low byte and blue in bits 16
        /// to 23, the layout Office RGB properties expect. For example, Ole(27, 58, 92) = 27 +
        /// 58·256 + 92·65536 = 6044187. The inputs are not masked, so they must stay within 0 to
        /// 255.
        /// </summary>
        private static int Ole(int r, int g, int b)
        {
            return (r) | (g << 8) | (b << 16);
        }

        /// <summary>
        /// Returns the slide shown in the active window's view, falling back to the last slide of
        /// the active presentation. It returns null when no presentation is open or no slide
        /// exists. Reading ActivePresentation throws when nothing is open, and the outer catch
        /// turns that into null.
        /// </summary>
        private static Slide GetActiveSlide(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                Presentation presentation = app != null ? app.ActivePresentation : null;
                if (presentation == null)
                    return null;

                try
                {
                    // View.Slide can throw in views that have no current slide; that failure drops
                    // through to the last-slide fallback.
                    Microsoft.Office.Interop.PowerPoint.View view = app.ActiveWindow != null ? app.ActiveWindow.View : null;
                    Slide active = view != null ? view.Slide as Slide : null;
                    if (active != null)
                        return active;
                }
                catch { }

                if (presentation.Slides.Count > 0)
                    return presentation.Slides[presentation.Slides.Count];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Picks where a new object of the given size should go. If shapes are selected, it is
        /// placed 12 points to the right of the selection's bounding box and aligned with its top
        /// edge, and the outputs are set before returning. Otherwise it uses the slide size:
        /// top-right with a 24-point inset when preferTopRight is true, or centred when it is
        /// false.
        /// </summary>
        private static void ResolveInsertPosition(Microsoft.Office.Interop.PowerPoint.Application app, float width, float height, bool preferTopRight, out float left, out float top)
        {
            try
            {
                // Any error while reading the selection, such as having no active window, falls
                // through to the slide-based placement, so both out parameters are always
                // assigned.
                Selection selection = app != null && app.ActiveWindow != null ? app.ActiveWindow.Selection : null;
                if (selection != null && selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    ShapeRange range = selection.ShapeRange;
                    if (range.Count > 0)
                    {
                        // Place adjacent to selection's right side
                        left = range.Left + range.Width + 12f;
                        top = range.Top;
                        return;
                    }
                }
            }
            catch { }

            float slideWidth = 960f;
            float slideHeight = 540f;
            try
            {
                PageSetup ps = app.ActivePresentation.PageSetup;
                slideWidth = ps.SlideWidth;
                slideHeight = ps.SlideHeight;
            }
            catch { }

            if (preferTopRight)
            {
                // For a 180-point note on a 960-point slide, left = 960 − 180 − 24 = 756; the
                // value is clamped at 0 on very narrow slides.
                left = Math.Max(0f, slideWidth - width - 24f);
                top = 24f;
            }
            else
            {
                left = (slideWidth - width) / 2f;
                top = (slideHeight - height) / 2f;
            }
        }

        /// <summary>
        /// Returns the first shape on the slide whose named tag equals "1", or null if none does.
        /// Setting s to null before returning stops the finally block from releasing the shape
        /// being returned, so the caller becomes its owner and must release it. Every shape that
        /// does not match is released as soon as it has been checked.
        /// </summary>
        private static Shape FindTaggedShape(Slide slide, string tagName)
        {
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape s = null;
                try
                {
                    s = slide.Shapes[i];
                    string val = null;
                    try { val = s.Tags[tagName]; } catch { }
                    if (val == "1")
                    {
                        Shape found = s;
                        s = null;
                        return found;
                    }
                }
                catch { }
                finally { if (s != null) Marshal.ReleaseComObject(s); }
            }
            return null;
        }

        /// <summary>
        /// Converts a type name and a value string into a TurboShapeSpec and asks TurboShapeService
        /// to insert it. The type is matched without regard to case, and an unknown or null type
        /// returns without inserting anything. A value that cannot be parsed or matched leaves the
        /// spec's default for that field in place, and the shape is still inserted.
        /// </summary>
        public void InsertTurboShape(string type, string value)
        {
            try
            {
                var app = Globals.ThisAddIn.Application;
                if (app == null) return;

                var turbo = new TurboShapeService(app);
                var spec = new TurboShapeSpec();

                switch (type?.ToLower())
                {
                    case "percentage":
                        spec.Kind = TurboShapeKind.ProgressBar;
                        double pct;
                        // The percentage is parsed with the invariant culture and
                        // NumberStyles.Any, so "45.5" is read the same way whatever the user's
                        // regional settings. No range check is made here.
                        if (double.TryParse(value, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out pct))
                            spec.Percentage = pct;
                        spec.Width = 160;
                        spec.Height = 18;
                        break;
                    case "rating":
                        spec.Kind = TurboShapeKind.RatingBar;
                        int rating;
                        // Ratings use the current culture's integer parsing and are not clamped to
                        // the total of 5.
                        if (int.TryParse(value, out rating)) spec.RatingFilled = rating;
                        spec.RatingTotal = 5;
                        spec.Width = 140;
                        spec.Height = 22;
                        break;
                    case "status":
                        spec.Kind = TurboShapeKind.TrafficLight;
                        // Only "active", "inactive" and "pending", in any case, set the light
                        // state: green, red and yellow respectively.
                        switch (value?.ToLowerInvariant())
                        {
                            case "active": spec.TrafficState = TrafficLightState.Green; break;
                            case "inactive": spec.TrafficState = TrafficLightState.Red; break;
                            case "pending": spec.TrafficState = TrafficLightState.Yellow; break;
                        }
                        spec.Width = 28;
                        spec.Height = 70;
                        break;
                    default:
                        return;
                }

                turbo.Insert(spec);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error inserting TurboShape", ex);
            }
        }

        /// <summary>
        /// Prepare presentation for sharing
        /// </summary>
        public void PrepareToShare(Presentation presentation, PPTPrepareToShareDialog opts)
        {
            // Applies each cleanup the dialog has enabled, always in the fixed order below. Hidden
            // slides are deleted before animations, transitions, comments and the rest are
            // processed, so those later passes never visit them. A null options object returns
            // quietly without changing anything.
            if (presentation == null)
                throw new ArgumentNullException("presentation");

            if (opts == null)
                return;

            try
            {
                if (opts.RemoveNotes)
                    RemoveNotes(presentation);
                if (opts.RemoveHiddenSlides)
                    RemoveHiddenSlides(presentation);
                if (opts.RemoveAnimations)
                    RemoveAnimations(presentation);
                if (opts.RemoveTransitions)
                    RemoveTransitions(presentation);
                if (opts.RemoveComments)
                    RemoveComments(presentation);
                if (opts.RemoveHyperlinks)
                    RemoveHyperlinks(presentation);
                if (opts.RemoveInkAnnotations)
                    RemoveInkAnnotations(presentation);
                if (opts.RemoveEmbeddedObjects)
                    RemoveEmbeddedObjects(presentation);
                if (opts.RemoveDocumentProperties)
                    RemoveDocumentProperties(presentation);
                if (opts.RemoveCustomXml)
                    RemoveCustomXml(presentation);
                if (opts.DisableFontEmbedding)
                    DisableFontEmbedding(presentation);
                if (opts.ResetImageCrops)
                    ResetImageCrops(presentation);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error preparing presentation", ex);
            }
        }

        /// <summary>
        /// Empties the text of every shape on each slide's notes page that has a text frame. Shapes
        /// are kept; only their text is cleared. The length check avoids writing to frames that are
        /// already empty.
        /// </summary>
        private void RemoveNotes(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    SlideRange notes = slide.NotesPage;
                    if (notes == null)
                        continue;
                    foreach (Shape shape in notes.Shapes)
                    {
                        try
                        {
                            if (shape.HasTextFrame == MsoTriState.msoTrue)
                            {
                                TextFrame tf = shape.TextFrame;
                                if (tf.TextRange.Text.Length > 0)
                                    tf.TextRange.Text = "";
                            }
                        }
                        catch { }
                        finally { Marshal.ReleaseComObject(shape); }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Deletes every slide marked hidden in its slideshow settings. It walks from the last
        /// index downward because a deletion shifts later slides to lower indices.
        /// </summary>
        private void RemoveHiddenSlides(Presentation presentation)
        {
            for (int i = presentation.Slides.Count; i >= 1; i--)
            {
                Slide slide = null;
                try
                {
                    slide = presentation.Slides[i];
                    if (slide.SlideShowTransition.Hidden == MsoTriState.msoTrue)
                        slide.Delete();
                }
                catch { }
                finally { if (slide != null) Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Empties each slide's main animation sequence and every interactive (trigger) sequence.
        /// It always deletes item 1 until the count reaches zero, because each deletion renumbers
        /// the remaining effects.
        /// </summary>
        private void RemoveAnimations(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    while (slide.TimeLine.MainSequence.Count > 0)
                        slide.TimeLine.MainSequence[1].Delete();
                    foreach (Sequence seq in slide.TimeLine.InteractiveSequences)
                    {
                        while (seq.Count > 0)
                            seq[1].Delete();
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Sets each slide's entry effect to none and speed to fast, and turns off timed advance so
        /// slides move on only when clicked.
        /// </summary>
        private void RemoveTransitions(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    slide.SlideShowTransition.EntryEffect = PpEntryEffect.ppEffectNone;
                    slide.SlideShowTransition.Speed = PpTransitionSpeed.ppTransitionSpeedFast;
                    slide.SlideShowTransition.AdvanceOnTime = MsoTriState.msoFalse;
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Deletes every comment on each slide, walking downward so deletions do not shift the
        /// indices still to be visited. A comment that refuses deletion is skipped, and the rest
        /// are still processed.
        /// </summary>
        private void RemoveComments(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    for (int i = slide.Comments.Count; i >= 1; i--)
                    {
                        try { slide.Comments[i].Delete(); }
                        catch { }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Turns off click and mouse-over actions on every shape, then turns off click actions on
        /// each text run that carries a hyperlink. The action is set to none, and the hyperlink
        /// object itself is not deleted.
        /// </summary>
        private void RemoveHyperlinks(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.ActionSettings != null)
                            {
                                shape.ActionSettings[PpMouseActivation.ppMouseClick].Action =
                                    PpActionType.ppActionNone;
                                shape.ActionSettings[PpMouseActivation.ppMouseOver].Action =
                                    PpActionType.ppActionNone;
                            }
                            if (shape.HasTextFrame == MsoTriState.msoTrue)
                            {
                                TextFrame tf = shape.TextFrame;
                                // Runs().Count is read again on each pass, and the loop counts
                                // from 1 because run indices are 1-based.
                                for (int r = 1; r <= tf.TextRange.Runs().Count; r++)
                                {
                                    try
                                    {
                                        TextRange run = tf.TextRange.Runs(r, 1);
                                        if (run.ActionSettings[PpMouseActivation.ppMouseClick].Hyperlink != null)
                                            run.ActionSettings[PpMouseActivation.ppMouseClick].Action =
                                                PpActionType.ppActionNone;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        finally { Marshal.ReleaseComObject(shape); }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Deletes ink and ink-comment shapes. Matching shapes are collected first and deleted
        /// afterwards, because deleting while the shape collection is being enumerated would change
        /// the collection under the loop.
        /// </summary>
        private void RemoveInkAnnotations(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    List<Shape> toDelete = new List<Shape>();
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.Type == MsoShapeType.msoInkComment ||
                                shape.Type == MsoShapeType.msoInk)
                            {
                                toDelete.Add(shape);
                            }
                        }
                        catch { }
                    }
                    foreach (Shape shape in toDelete)
                    {
                        try { shape.Delete(); }
                        catch { }
                        finally { Marshal.ReleaseComObject(shape); }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Deletes embedded OLE objects, linked OLE objects and linked pictures, using the same
        /// collect-then-delete pattern as the ink pass. Embedded pictures, meaning non-linked ones,
        /// are kept.
        /// </summary>
        private void RemoveEmbeddedObjects(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    List<Shape> toDelete = new List<Shape>();
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.Type == MsoShapeType.msoEmbeddedOLEObject ||
                                shape.Type == MsoShapeType.msoLinkedOLEObject ||
                                shape.Type == MsoShapeType.msoLinkedPicture)
                            {
                                toDelete.Add(shape);
                            }
                        }
                        catch { }
                    }
                    foreach (Shape shape in toDelete)
                    {
                        try { shape.Delete(); }
                        catch { }
                        finally { Marshal.ReleaseComObject(shape); }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        private void DisableFontEmbedding(Presentation presentation)
        {
            // The property is set through dynamic late binding, so its name is only checked at run
            // time, and any failure is ignored.
            try { ((dynamic)presentation).EmbedTrueTypeFonts = MsoTriState.msoFalse; }
            catch { }
        }

        /// <summary>
        /// Sets all four crop values to zero on pictures and linked pictures, which shows each
        /// image's full extent again.
        /// </summary>
        private void ResetImageCrops(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.Type == MsoShapeType.msoPicture ||
                                shape.Type == MsoShapeType.msoLinkedPicture)
                            {
                                PictureFormat pf = shape.PictureFormat;
                                pf.CropTop = 0f;
                                pf.CropBottom = 0f;
                                pf.CropLeft = 0f;
                                pf.CropRight = 0f;
                            }
                        }
                        catch { }
                        finally { Marshal.ReleaseComObject(shape); }
                    }
                }
                catch { }
                finally { Marshal.ReleaseComObject(slide); }
            }
        }

        /// <summary>
        /// Blanks seven built-in document properties by name. A property that cannot be read or
        /// written throws, that one is skipped, and the rest are still cleared.
        /// </summary>
        private void RemoveDocumentProperties(Presentation presentation)
        {
            try
            {
                DocumentProperties docProps = presentation.BuiltInDocumentProperties as DocumentProperties;
                if (docProps == null)
                    return;
                string[] cleanProps = { "Author", "Last Author", "Company",
                    "Manager", "Subject", "Keywords", "Comments" };
                foreach (string propName in cleanProps)
                {
                    try
                    {
                        DocumentProperty p = docProps[propName];
                        if (p != null)
                            p.Value = "";
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes custom XML parts from last to first so that removing one does not shift the
        /// indices still to be visited. Parts that fail to delete are left in place.
        /// </summary>
        private void RemoveCustomXml(Presentation presentation)
        {
            try
            {
                CustomXMLParts parts = presentation.CustomXMLParts;
                for (int i = parts.Count; i >= 1; i--)
                {
                    try { parts[i].Delete(); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Airplane mode - redact sensitive content
        /// </summary>
        public bool AirplaneMode(Presentation presentation)
        {
            // Toggles a reversible redaction state recorded in the presentation tag
            // FT_AirplaneMode. It returns true after redacting and false after restoring. Only the
            // exact value "true" counts as active; a missing tag or a failed read counts as
            // inactive, so the first call always redacts.
            if (presentation == null)
                throw new ArgumentNullException("presentation");

            try
            {
                // Check current state via Tags on the presentation
                bool isActive = false;
                try
                {
                    isActive = presentation.Tags["FT_AirplaneMode"] == "true";
                }
                catch { isActive = false; }

                if (!isActive)
                {
                    // Enable airplane mode - redact content
                    EnableAirplaneMode(presentation);
                    try
                    {
                        // The tag is written only after redaction has run, so if
                        // EnableAirplaneMode throws, the state stays inactive and the exception is
                        // wrapped below.
                        presentation.Tags.Add("FT_AirplaneMode", "true");
                    }
                    catch { }
                    return true;
                }
                else
                {
                    // Disable airplane mode - restore content
                    DisableAirplaneMode(presentation);
                    try
                    {
                        presentation.Tags.Delete("FT_AirplaneMode");
                    }
                    catch { }
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error toggling Airplane Mode", ex);
            }
        }

        /// <summary>
        /// Hides shapes whose name contains "logo" (any case) or that carry FT_Confidential =
        /// "true", and puts a labelled grey rectangle over each. It also replaces sensitive text
        /// with "[REDACTED]" and clears visible footers. Each change saves what it replaced in a
        /// tag, so that DisableAirplaneMode can undo it.
        /// </summary>
        private void EnableAirplaneMode(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    // Shapes are walked from the original last index down. Placeholders added
                    // during the pass are appended after that index, so they are never visited and
                    // redacted again.
                    for (int i = slide.Shapes.Count; i >= 1; i--)
                    {
                        Shape shape = null;
                        try
                        {
                            shape = slide.Shapes[i];

                            // Hide logos
                            if (shape.Name.ToLower().Contains("logo"))
                            {
                                // The original visibility is saved before the shape is hidden,
                                // which lets the disable pass restore it.
                                shape.Tags.Add("FT_AM_OrigVisible", shape.Visible.ToString());
                                shape.Visible = MsoTriState.msoFalse;

                                // Add placeholder
                                Shape placeholder = slide.Shapes.AddShape(
                                    MsoAutoShapeType.msoShapeRectangle,
                                    shape.Left, shape.Top, shape.Width, shape.Height);
                                // ToArgb includes an alpha byte, and the mask keeps only the low
                                // 24 colour bits that Office colour properties accept.
                                placeholder.Fill.ForeColor.RGB = Color.LightGray.ToArgb() & 0xFFFFFF;
                                placeholder.TextFrame.TextRange.Text = "[Logo Redacted]";
                                placeholder.Tags.Add("FT_AM_Placeholder", "true");
                                // Placeholder tags let the disable pass recognise and delete these
                                // rectangles.
                                placeholder.Tags.Add("FT_AM_OrigShapeName", shape.Name);

                                Marshal.ReleaseComObject(placeholder);
                            }

                            // Check for confidential tag
                            try
                            {
                                // This check is independent of the name check, so a shape that
                                // matches both gets two placeholders.
                                if (shape.Tags["FT_Confidential"] == "true")
                                {
                                    shape.Tags.Add("FT_AM_OrigVisible", shape.Visible.ToString());
                                    shape.Visible = MsoTriState.msoFalse;

                                    Shape placeholder = slide.Shapes.AddShape(
                                        MsoAutoShapeType.msoShapeRectangle,
                                        shape.Left, shape.Top, shape.Width, shape.Height);
                                    placeholder.Fill.ForeColor.RGB = Color.LightGray.ToArgb() & 0xFFFFFF;
                                    placeholder.TextFrame.TextRange.Text = "[Confidential Redacted]";
                                    placeholder.Tags.Add("FT_AM_Placeholder", "true");
                                    placeholder.Tags.Add("FT_AM_OrigShapeName", shape.Name);

                                    Marshal.ReleaseComObject(placeholder);
                                }
                            }
                            catch { }

                            // Redact sensitive text
                            if (shape.HasTextFrame == MsoTriState.msoTrue)
                            {
                                try
                                {
                                    string existingText = shape.TextFrame.TextRange.Text;
                                    // The whole text of the shape is replaced, not only the
                                    // matching words, and the full original text is kept in a tag
                                    // for restoring.
                                    if (!string.IsNullOrEmpty(existingText) && ContainsSensitiveContent(existingText))
                                    {
                                        shape.Tags.Add("FT_AM_OrigText", existingText);
                                        shape.TextFrame.TextRange.Text = "[REDACTED]";
                                    }
                                }
                                catch { }
                            }
                        }
                        finally
                        {
                            if (shape != null)
                                Marshal.ReleaseComObject(shape);
                        }
                    }

                    // Handle footer/slide number
                    try
                    {
                        HeadersFooters hf = slide.HeadersFooters;
                        if (hf != null && hf.Footer != null && hf.Footer.Visible == MsoTriState.msoTrue)
                        {
                            string footerText = hf.Footer.Text;
                            if (!string.IsNullOrEmpty(footerText))
                            {
                                // The footer is saved on the presentation under a key built from
                                // the slide's current index, for example FT_AM_Slide3_Footer for
                                // slide 3, and the restore pass looks it up by that same index.
                                presentation.Tags.Add("FT_AM_Slide" + slide.SlideIndex + "_Footer", footerText);
                                hf.Footer.Text = "";
                            }
                        }
                    }
                    catch { }
                }
                finally
                {
                    if (slide != null)
                        Marshal.ReleaseComObject(slide);
                }
            }
        }

        /// <summary>
        /// Reverses EnableAirplaneMode: deletes tagged placeholder rectangles, sets visibility from
        /// the saved tag, puts back saved text and footers, and removes each tag once it has been
        /// used. Shapes without a saved visibility tag throw on the tag read, and that block is
        /// skipped for them.
        /// </summary>
        private void DisableAirplaneMode(Presentation presentation)
        {
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    // The loop walks downward because placeholders are deleted during it. The
                    // continue after a deletion still passes through the finally block, which
                    // releases the shape.
                    for (int i = slide.Shapes.Count; i >= 1; i--)
                    {
                        Shape shape = null;
                        try
                        {
                            shape = slide.Shapes[i];

                            // Remove placeholders
                            try
                            {
                                if (shape.Tags["FT_AM_Placeholder"] == "true")
                                {
                                    shape.Delete();
                                    continue;
                                }
                            }
                            catch { }

                            // Restore original visibility
                            try
                            {
                                string origVisible = shape.Tags["FT_AM_OrigVisible"];
                                // Only the strings "True" or "true" make the shape visible; any
                                // other stored value hides it.
                                shape.Visible = origVisible == "True" || origVisible == "true" ?
                                    MsoTriState.msoTrue : MsoTriState.msoFalse;
                                shape.Tags.Delete("FT_AM_OrigVisible");
                            }
                            catch { }

                            // Restore original text
                            try
                            {
                                string origText = shape.Tags["FT_AM_OrigText"];
                                if (!string.IsNullOrEmpty(origText))
                                {
                                    shape.TextFrame.TextRange.Text = origText;
                                    shape.Tags.Delete("FT_AM_OrigText");
                                }
                            }
                            catch { }
                        }
                        finally
                        {
                            if (shape != null)
                                Marshal.ReleaseComObject(shape);
                        }
                    }

                    // Restore footer
                    try
                    {
                        string footerKey = "FT_AM_Slide" + slide.SlideIndex + "_Footer";
                        string origFooter = presentation.Tags[footerKey];
                        // An empty value means no footer was saved for this index, so the footer
                        // is left as it is.
                        if (!string.IsNullOrEmpty(origFooter))
                        {
                            slide.HeadersFooters.Footer.Text = origFooter;
                            slide.HeadersFooters.Footer.Visible = MsoTriState.msoTrue;
                            presentation.Tags.Delete(footerKey);
                        }
                    }
                    catch { }
                }
                finally
                {
                    if (slide != null)
                        Marshal.ReleaseComObject(slide);
                }
            }
        }

        /// <summary>
        /// A case-insensitive substring test against five phrases. "Draft plan" and "drafted" both
        /// match "draft", while "Do not share" matches none of them.
        /// </summary>
        private bool ContainsSensitiveContent(string text)
        {
            string lower = text.ToLower();
            return lower.Contains("confidential") ||
                   lower.Contains("draft") ||
                   lower.Contains("internal") ||
                   lower.Contains("proprietary") ||
                   lower.Contains("do not distribute");
        }

        /// <summary>
        /// Save with version increment
        /// </summary>
        public void SaveUp(Presentation presentation)
        {
            // Saves the presentation under the next version number, based on a "_vN" suffix at the
            // end of the file name, then shows the new name. For example, "Deck_v3.pptx" becomes
            // "Deck_v4.pptx", and "Deck.pptx" becomes "Deck_v1.pptx". SaveAs moves the open
            // presentation to the new file, and the old file is left on disk unchanged.
            if (presentation == null)
                throw new ArgumentNullException("presentation");

            try
            {
                string currentPath = presentation.FullName;
                string dir = Path.GetDirectoryName(currentPath);
                string fileName = Path.GetFileNameWithoutExtension(currentPath);
                string ext = Path.GetExtension(currentPath);

                // Extract current version number
                Match match = Regex.Match(fileName, @"_v(\d+)$");
                int version = 1;
                if (match.Success)
                {
                    // int.Parse throws on digit strings too large for an int, and the outer catch
                    // wraps that failure like any other.
                    version = int.Parse(match.Groups[1].Value) + 1;
                    fileName = Regex.Replace(fileName, @"_v\d+$", "");
                }

                // Increment version
                string newFileName = fileName + "_v" + version + ext;
                string newPath = Path.Combine(dir, newFileName);

                // Save with new name
                presentation.SaveAs(newPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);

                MessageBox.Show(
                    "File saved as: " + newFileName,
                    "Velrinex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error saving with version increment", ex);
            }
        }

        /// <summary>
        /// One agenda row: the text shown in the title column and the 1-based slide number shown
        /// beside it. A Page of 0 means the page column stays blank for that row.
        /// </summary>
        private sealed class AgendaEntry
        {
            public string Title;
            public int Page;
        }
    }
}
