/*
 * Turns a PowerPoint presentation into a plain-text digest for an AI review and collects numeric
 * metric mentions from it through AiNativeMetricExtractor, reading through COM and releasing each
 * COM object it enumerates. ExtractDeck walks the slides in range, ExtractSlide flattens each
 * slide's shapes into ordered ShapeEntry records, and ExtractShape sends each shape to the table,
 * chart, SmartArt or plain-text reader. After all slides are read, FindRecurringTexts finds short
 * text repeated across many slides, and ComposeContent writes the digest, listing that text once
 * at the top. Failures are collected as warning strings instead of thrown, except for a null
 * presentation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Velrinex.Core.AI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Chart = Microsoft.Office.Interop.PowerPoint.Chart;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Extracts deck text for the AI review through the in-process COM model: walk shapes, pull text
    /// ranges, never save, never mutate the presentation.
    /// </summary>
    public class AiReviewService
    {
        #region Block, deduplication and grouping helpers

        /// <summary>
        /// Per-slide accumulator built by ExtractSlide and read by FindRecurringTexts and
        /// ComposeContent; Number is the slide's own SlideIndex, not its position in the included
        /// range.
        /// </summary>
        private class SlideBlock
        {
            public int Number;
            public string Title;
            public List<ShapeEntry> Entries = new List<ShapeEntry>();
            public string Notes;
            /// <summary>
            /// Counts picture and linked-picture shapes, including those nested in groups, so the
            /// caller can report how much visual content the text digest leaves out.
            /// </summary>
            public int ExcludedImageShapes;
            public List<AiMetricMention> Metrics = new List<AiMetricMention>();
        }

        /// <summary>
        /// One extracted shape: its position drives reading order and label proximity, and its
        /// Lines are the exact text emitted into the digest.
        /// </summary>
        private class ShapeEntry
        {
            public float Top, Left, Width, Height;
            public bool IsTitle;
            /// <summary>
            /// Set to "TABLE" or "CHART" for those shapes and left null otherwise; those two kinds
            /// skip the per-line text metric scan and nearby-label pairing.
            /// </summary>
            public string SourceKind;
            public string SourceName;
            /// <summary>
            /// Built by ReadMetricSourceKey from the shape's tags, empty when no usable source tags
            /// exist; passed through to every metric mention from this shape.
            /// </summary>
            public string SourceKey;
            public List<string> Lines = new List<string>();
            public List<AiMetricMention> Metrics = new List<AiMetricMention>();
            /// <summary>Normalized single-line text eligible for recurring-deduplication; null = never dedupe.</summary>
            public string DedupeKey;
        }

        /// <summary>
        /// Floor on the recurring threshold, so tiny selections never collapse text; with 2
        /// included slides the threshold is 3 and nothing can recur.
        /// </summary>
        private const int RecurringMinSlides = 3;
        /// <summary>
        /// Only single-shape text of at most this many characters, after joining lines with spaces,
        /// gets a DedupeKey, keeping long body text from being hoisted.
        /// </summary>
        private const int RecurringMaxLength = 120;

        #endregion

        /// <summary>
        /// Extracts slides [fromSlide..toSlide] (one-based, inclusive; 0 = whole deck) from the presentation.
        /// Recurring shapes appearing on at least 60% of included slides (min. 3) are pulled to the top as a
        /// "RECURRING TEXT" header and omitted per-slide. Per-slide failures are collected, never thrown.
        /// </summary>
        public AiDeckExtract ExtractDeck(Presentation presentation, AiDeckExtractionOptions options)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));
            if (options == null)
                options = new AiDeckExtractionOptions();

            int totalSlides = presentation.Slides.Count;
            // FromSlide of 0 or less means the whole deck; otherwise ToSlide is raised to at least
            // FromSlide and capped at the slide count, so FromSlide=3, ToSlide=0 on a 10-slide
            // deck gives slide 3 only, and FromSlide=4, ToSlide=99 gives slides 4-10.
            int firstSlide = options.FromSlide > 0 ? Math.Max(1, options.FromSlide) : 1;
            int lastSlide = options.FromSlide > 0 ? Math.Min(totalSlides, Math.Max(firstSlide, options.ToSlide)) : totalSlides;

            var blocks = new List<SlideBlock>();
            var warnings = new List<string>();
            // Every slide is enumerated even outside the range so that each one is released in the
            // finally block; the range test happens inside the try.
            foreach (Slide slide in presentation.Slides)
            {
                try
                {
                    int number = slide.SlideIndex;
                    if (number < firstSlide || number > lastSlide)
                        continue;
                    blocks.Add(ExtractSlide(slide, number, options, warnings));
                }
                catch (Exception ex)
                {
                    // SlideIndex is re-read through SafeGet because the slide itself may be what
                    // failed; an unreadable index reports as slide 0.
                    warnings.Add($"Slide {SafeGet(() => slide.SlideIndex, 0)} could not be fully extracted: {ex.Message}");
                }
                finally
                {
                    if (slide != null)
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
                }
            }

            // Recurring detection needs every included block first, so it runs after the loop and
            // before composition, which uses its result to skip entries.
            Dictionary<string, List<int>> recurring = FindRecurringTexts(blocks);
            string content = ComposeContent(presentation.Name, blocks, recurring, totalSlides, options);

            string scope;
            // Scope text reflects the requested range, not how many slides extracted successfully;
            // IncludedSlides carries that count.
            if (firstSlide == 1 && lastSlide == totalSlides)
                scope = $"all {totalSlides} slides";
            else if (firstSlide == lastSlide)
                scope = $"slide {firstSlide} only (of {totalSlides})";
            else
                scope = $"slides {firstSlide}-{lastSlide} of {totalSlides}";

            return new AiDeckExtract
            {
                ContentText = content,
                TotalSlides = totalSlides,
                IncludedSlides = blocks.Count,
                ScopeDescription = scope,
                ExtractionWarnings = warnings,
                MetricMentions = AiNativeMetricExtractor.Deduplicate(blocks.SelectMany(b => b.Metrics)),
                ExcludedImageShapes = blocks.Sum(b => b.ExcludedImageShapes)
            };
        }

        /// <summary>The "Show this slide" action: jump the editing view to the cited slide.</summary>
        public void GoToSlide(int slideNumber)
        {
            try
            {
                // The null-conditional chain turns a missing application, window or view into a
                // no-op; GotoSlide failures such as an out-of-range number are swallowed below.
                Globals.ThisAddIn.Application?.ActiveWindow?.View?.GotoSlide(slideNumber);
            }
            catch (Exception)
            {
                // No active window (e.g. all documents closed).
            }
        }

        #region Slide and shape extraction

        /// <summary>
        /// Reads one slide into a SlideBlock: shapes first, then title selection, then metrics
        /// (which need the title for context), then optional notes.
        /// </summary>
        private SlideBlock ExtractSlide(Slide slide, int number, AiDeckExtractionOptions options,
                                        List<string> warnings)
        {
            var block = new SlideBlock { Number = number };
            foreach (Shape shape in slide.Shapes)
            {
                try
                {
                    ExtractShape(shape, block, options, number, warnings);
                }
                catch (Exception ex)
                {
                    warnings.Add($"Slide {number}, shape '{SafeGet(() => shape.Name, "unknown")}' " +
                                 $"was unreadable: {ex.Message}");
                }
                finally
                {
                    if (shape != null)
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                }
            }
            // Reading order is title placeholders first, then top-to-bottom, then left-to-right,
            // using the position each shape reports, including shapes lifted out of groups.
            block.Entries = block.Entries.OrderBy(e => e.IsTitle ? 0 : 1).ThenBy(e => e.Top)
                                 .ThenBy(e => e.Left).ToList();
            // The first title entry with text wins; its lines are joined with spaces, so a
            // two-line title "Q3" / "Results" becomes "Q3 Results".
            var title = block.Entries.FirstOrDefault(e => e.IsTitle && e.Lines.Count > 0);
            if (title != null)
                block.Title = string.Join(" ", title.Lines);

            foreach (ShapeEntry entry in block.Entries)
            {
                block.Metrics.AddRange(entry.Metrics);
                // Table and chart metrics were already produced by their own readers, so
                // rescanning their rendered marker lines here would only add noise.
                if (entry.SourceKind == "TABLE" || entry.SourceKind == "CHART")
                    continue; // tables and charts are scanned cell-by-cell/series-by-series
                // These text lines are the display copies, cut to MaxCharsPerShape; ExtractShape
                // already scanned the uncut text without a title, and this scan adds the slide
                // title.
                foreach (string line in entry.Lines)
                    block.Metrics.AddRange(AiNativeMetricExtractor.ExtractText(
                        number, line, block.Title, "text '" + entry.SourceName + "'", entry.SourceKey));
            }
            // Pairs value-only shapes with a nearby label-only shape; runs after sorting so both
            // passes see the final entry list.
            block.Metrics.AddRange(ExtractNearbyTextMetrics(block));
            foreach (AiMetricMention mention in block.Metrics)
                AiNativeMetricExtractor.AddContext(mention, block.Title);
            // Deduplication runs last so the overlapping scans above (raw text, display lines,
            // label pairs) collapse before the block is merged deck-wide.
            block.Metrics = AiNativeMetricExtractor.Deduplicate(block.Metrics);
            if (options.IncludeSpeakerNotes)
                block.Notes = ExtractNotes(slide, options);

            return block;
        }

        /// <summary>
        /// Routes one shape to the right reader and adds at most one ShapeEntry to the block;
        /// groups add none themselves, only their children do.
        /// </summary>
        private void ExtractShape(Shape shape, SlideBlock block, AiDeckExtractionOptions options,
                                  int slideNumber, List<string> warnings)
        {
            // A group's children are visited in place of the group, each with its own reported
            // position; failures inside a group are dropped without a warning.
            if (shape.Type == MsoShapeType.msoGroup)
            {
                // Flatten groups recursively: charts/tables/text inside groups still carry useful text.
                foreach (Shape child in shape.GroupItems)
                {
                    try { ExtractShape(child, block, options, slideNumber, warnings); }
                    catch (Exception) { /* one unreadable child must not hide the rest of the group */ }
                    finally
                    {
                        if (child != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(child);
                    }
                }
                return;
            }

            // Every COM property read is wrapped, so an unreadable size or name degrades to zero
            // or a placeholder name instead of losing the shape.
            var entry = new ShapeEntry
            {
                Top = SafeGet(() => shape.Top, 0f),
                Left = SafeGet(() => shape.Left, 0f),
                Width = SafeGet(() => shape.Width, 0f),
                Height = SafeGet(() => shape.Height, 0f),
                SourceName = SafeGet(() => shape.Name, "unnamed shape"),
                SourceKey = ReadMetricSourceKey(shape)
            };

            // Images are counted — the model cannot see them.
            if (shape.Type == MsoShapeType.msoPicture || shape.Type == MsoShapeType.msoLinkedPicture)
            {
                // Counting does not stop processing; a picture with no text simply yields no entry
                // because its Lines stay empty.
                block.ExcludedImageShapes++;
            }

            // Slide-number and date placeholders are skipped.
            if (shape.Type == MsoShapeType.msoPlaceholder)
            {
                try
                {
                    // If PlaceholderFormat cannot be read, the shape is still extracted as an
                    // ordinary non-title entry.
                    PpPlaceholderType placeholderType = shape.PlaceholderFormat.Type;
                    if (placeholderType == PpPlaceholderType.ppPlaceholderSlideNumber ||
                        placeholderType == PpPlaceholderType.ppPlaceholderDate)
                        return;
                    // Only title and centered-title placeholders count as titles; they sort first
                    // and are later excluded from recurring detection.
                    entry.IsTitle = placeholderType == PpPlaceholderType.ppPlaceholderTitle ||
                                    placeholderType == PpPlaceholderType.ppPlaceholderCenterTitle;
                }
                catch (Exception) { /* placeholder format unavailable — fall back to positional ordering */ }
            }

            // Tables are checked before charts, SmartArt and text, so a shape reporting several of
            // these is read by the first match only.
            if (TryGet(() => shape.HasTable == MsoTriState.msoTrue))
            {
                entry.SourceKind = "TABLE";
                ExtractTable(shape, entry, slideNumber, warnings);
            }
            else if (TryGet(() => shape.HasChart == MsoTriState.msoTrue))
            {
                entry.SourceKind = "CHART";
                ExtractChart(shape, entry, slideNumber, warnings);
            }
            else if (TryGet(() => shape.HasSmartArt == MsoTriState.msoTrue))
            {
                ExtractSmartArt(shape, entry, options);
            }
            else if (TryGet(() => shape.HasTextFrame == MsoTriState.msoTrue &&
                                  shape.TextFrame.HasText == MsoTriState.msoTrue))
            {
                string raw = SafeGet(() => shape.TextFrame.TextRange.Text, null);
                // Metrics are scanned on the full text (int.MaxValue limit) so numbers past the
                // display cut-off are still captured.
                foreach (string metricLine in SplitClean(raw, int.MaxValue))
                    entry.Metrics.AddRange(AiNativeMetricExtractor.ExtractText(
                        slideNumber, metricLine, "", "text '" + entry.SourceName + "'", entry.SourceKey));
                var lines = SplitClean(raw, options.MaxCharsPerShape);
                if (lines.Count > 0)
                {
                    entry.Lines.AddRange(lines);
                    string joined = string.Join(" ", lines);
                    // A shape whose text spans lines still gets a key when the space-joined form
                    // fits, so "Confidential" and a two-line footer both qualify.
                    if (joined.Length <= RecurringMaxLength)
                        entry.DedupeKey = joined;
                }
            }

            // Shapes that produced no lines, such as pictures, empty text boxes or SmartArt
            // without text, never enter the block.
            if (entry.Lines.Count > 0)
                block.Entries.Add(entry);
        }

        /// <summary>
        /// Renders a table as a "TABLE RxC" marker line followed by one pipe-delimited line per
        /// row, and passes untruncated cell text to the metric extractor.
        /// </summary>
        private void ExtractTable(Shape shape, ShapeEntry entry, int slideNumber, List<string> warnings)
        {
            try
            {
                Table table = shape.Table;
                int rows = table.Rows.Count, cols = table.Columns.Count;
                var tableRows = new List<List<string>>();
                entry.Lines.Add($"TABLE {rows}x{cols} source=\"{EscapeMarker(entry.SourceName)}\":");
                for (int r = 1; r <= rows; r++)
                {
                    var sb = new StringBuilder("|");
                    var values = new List<string>();
                    for (int c = 1; c <= cols; c++)
                    {
                        string cell = "";
                        // COM cell indices are one-based; a cell that throws renders as blank so
                        // the row keeps its column count.
                        try { cell = shape.Table.Cell(r, c).Shape.TextFrame.TextRange.Text ?? ""; }
                        catch { /* merged/empty cell — render blank */ }
                        string cellText = CollapseWhitespace(cell);
                        string display = cellText;
                        // Only the displayed copy is cut to 200 characters plus an ellipsis;
                        // values keeps the full collapsed text for metric extraction.
                        if (display.Length > 200) display = display.Substring(0, 200) + "…";
                        values.Add(cellText);
                        sb.Append(' ').Append(display).Append(" |");
                    }
                    tableRows.Add(values);
                    entry.Lines.Add(sb.ToString());
                }
                entry.Metrics.AddRange(AiNativeMetricExtractor.ExtractTable(
                    slideNumber, tableRows, entry.SourceName, "table '" + entry.SourceName + "'", entry.SourceKey));
            }
            catch (Exception ex)
            {
                // A failure partway leaves the marker and any rows already added in Lines, so the
                // digest may show a partial table alongside this warning.
                warnings.Add($"Slide {slideNumber}, table '{entry.SourceName}' could not be fully extracted: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads cached chart data through late-bound COM, emitting a "CHART source=..." header and
        /// one "CHART SERIES" line per readable series.
        /// </summary>
        private void ExtractChart(Shape shape, ShapeEntry entry, int slideNumber, List<string> warnings)
        {
            try
            {
                Chart chart = shape.Chart;
                string chartTitle = "";
                // A chart without a title, or one whose title throws, keeps an empty title, which
                // also leaves the header without a quoted title.
                try { if (chart.HasTitle) chartTitle = CollapseWhitespace(chart.ChartTitle.Text); }
                catch { /* untitled chart */ }

                var seriesLines = new List<string>();
                try
                {
                    dynamic seriesCollection = chart.SeriesCollection(Type.Missing);
                    int seriesCount = (int)seriesCollection.Count;
                    // At most 20 series are read, each capped at 100 categories and 100 values by
                    // VariantItems.
                    for (int s = 1; s <= seriesCount && s <= 20; s++)
                    {
                        object series = null;
                        try
                        {
                            dynamic item = seriesCollection.Item(s);
                            series = item;
                            // The fallback only applies when Name converts to null; an empty name
                            // stays empty after whitespace collapsing.
                            string name = CollapseWhitespace(Convert.ToString(item.Name) ?? $"Series {s}");
                            var xValues = VariantItems(item.XValues, 100);
                            var values = VariantItems(item.Values, 100);
                            // Point count follows the longer of categories and values; a missing
                            // category falls back to the one-based point number, a missing value
                            // to an empty string.
                            int pointCount = Math.Max(xValues.Count, values.Count);
                            var pointPairs = new List<string>();
                            var pointValues = new List<string>();
                            for (int point = 0; point < pointCount; point++)
                            {
                                string category = point < xValues.Count
                                    ? xValues[point]
                                    : (point + 1).ToString();
                                // A visible data label is preferred over the raw cached value, so
                                // a point whose label reads "12%" yields that text rather than
                                // 0.12.
                                string value = TryGetChartPointLabel(item, point + 1);
                                if (string.IsNullOrWhiteSpace(value))
                                {
                                    value = point < values.Count ? values[point] : "";
                                }
                                pointValues.Add(value);
                                pointPairs.Add(EscapeMarker(category) + "=" + EscapeMarker(value));
                            }
                            seriesLines.Add("CHART SERIES \"" + EscapeMarker(name) + "\": " +
                                string.Join(" | ", pointPairs));
                            // Metrics receive the displayed point values, not the raw cached ones.
                            entry.Metrics.AddRange(AiNativeMetricExtractor.ExtractChartSeries(
                                slideNumber, chartTitle, name, xValues, pointValues,
                                "chart '" + entry.SourceName + "'", entry.SourceKey));
                        }
                        catch { /* one unreadable series should not suppress the rest */ }
                        finally { SafeRelease(series); }
                    }
                    // If reading the collection throws before this line, only the warning below
                    // runs and the header is still written with no series lines.
                    SafeRelease(seriesCollection);
                }
                catch
                {
                    warnings.Add($"Slide {slideNumber}, chart '{entry.SourceName}' exposed no cached series data.");
                }
                // The header is added after the series loop but placed before the series lines in
                // Lines, so the digest always shows it first.
                var header = new StringBuilder("CHART source=\"" + EscapeMarker(entry.SourceName) + "\"");
                if (!string.IsNullOrEmpty(chartTitle)) header.Append(" \"" + chartTitle + "\"");
                entry.Lines.Add(header.ToString());
                entry.Lines.AddRange(seriesLines);
            }
            catch (Exception ex)
            {
                warnings.Add($"Slide {slideNumber}, chart '{entry.SourceName}' could not be fully extracted: {ex.Message}");
            }
        }

        /// <summary>
        /// Flattens every SmartArt node's text into one "DIAGRAM:" line separated by " / ",
        /// truncated to MaxCharsPerShape with a marker.
        /// </summary>
        private void ExtractSmartArt(Shape shape, ShapeEntry entry, AiDeckExtractionOptions options)
        {
            try
            {
                var nodeTexts = new List<string>();
                foreach (SmartArtNode node in shape.SmartArt.AllNodes)
                {
                    try
                    {
                        string text = node.TextFrame2.TextRange.Text;
                        if (!string.IsNullOrWhiteSpace(text))
                            nodeTexts.Add(CollapseWhitespace(text));
                    }
                    catch { /* empty node */ }
                }
                if (nodeTexts.Count > 0)
                {
                    string joined = "DIAGRAM: " + string.Join(" / ", nodeTexts);
                    // The limit applies to the whole line, prefix included; with a limit of 50, a
                    // 70-character line keeps its first 50 characters plus "…[truncated]".
                    if (joined.Length > options.MaxCharsPerShape)
                        joined = joined.Substring(0, options.MaxCharsPerShape) + "…[truncated]";
                    entry.Lines.Add(joined);
                }
            }
            catch (Exception)
            {
                // No text-backed nodes (pure-picture SmartArt).
            }
        }

        /// <summary>
        /// Returns the first body placeholder on the notes page that has text, as cleaned lines
        /// joined by newlines, or null when none is found or the page throws.
        /// </summary>
        private string ExtractNotes(Slide slide, AiDeckExtractionOptions options)
        {
            try
            {
                foreach (Shape shape in slide.NotesPage.Shapes)
                {
                    try
                    {
                        if (shape.Type != MsoShapeType.msoPlaceholder)
                            continue;
                        // Notes pages also carry a slide-image placeholder and header/footer
                        // placeholders; only the body placeholder holds speaker notes.
                        if (shape.PlaceholderFormat.Type != PpPlaceholderType.ppPlaceholderBody)
                            continue; // skip the notes page's own slide-image placeholder
                        if (shape.HasTextFrame != MsoTriState.msoTrue ||
                            shape.TextFrame.HasText != MsoTriState.msoTrue)
                            continue;
                        // Returning inside the loop still runs the finally block, so the matched
                        // shape is released.
                        var notes = SplitClean(shape.TextFrame.TextRange.Text, options.MaxCharsPerShape);
                        if (notes.Count > 0)
                            return string.Join("\n", notes);
                    }
                    catch { /* unreadable placeholder */ }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception)
            {
                // Some slides expose no notes page at all.
            }
            return null;
        }

        #endregion

        #region Recurring-text detection and prompt composition

        /// <summary>
        /// Maps each DedupeKey to the distinct slide numbers it appears on and keeps only keys seen
        /// on at least max(3, ceil(60% of included slides)) slides.
        /// </summary>
        private Dictionary<string, List<int>> FindRecurringTexts(List<SlideBlock> blocks)
        {
            var occurrences = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            foreach (SlideBlock block in blocks)
                foreach (ShapeEntry entry in block.Entries)
                {
                    // Titles never count as recurring, even when identical across slides, so each
                    // slide keeps its TITLE line.
                    if (entry.DedupeKey == null || entry.IsTitle)
                        continue;
                    List<int> slides;
                    if (!occurrences.TryGetValue(entry.DedupeKey, out slides))
                    {
                        slides = new List<int>();
                        occurrences[entry.DedupeKey] = slides;
                    }
                    // The same text twice on one slide counts once, so a slide cannot push a key
                    // over the threshold by itself.
                    if (!slides.Contains(block.Number))
                        slides.Add(block.Number);
                }

            // Worked numbers: 10 included slides give max(3, 6) = 6; 4 slides give max(3, 3) = 3;
            // 1 or 2 slides give 3, which cannot be met.
            int threshold = Math.Max(RecurringMinSlides, (int)Math.Ceiling(blocks.Count * 0.6));
            var recurring = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<int>> pair in occurrences)
                if (pair.Value.Count >= threshold)
                    recurring[pair.Key] = pair.Value;
            return recurring;
        }

        /// <summary>
        /// Writes the digest: a deck header, an optional recurring-text list, then one "=== SLIDE n
        /// ===" section per block in extraction order with title, body lines and notes.
        /// </summary>
        private string ComposeContent(string presentationName, List<SlideBlock> blocks,
                                      Dictionary<string, List<int>> recurring, int totalSlides,
                                      AiDeckExtractionOptions options)
        {
            var sb = new StringBuilder();
            // The count is the extracted blocks, which may be fewer than the requested range when
            // slides failed.
            sb.AppendLine($"DECK: {presentationName} — {blocks.Count} slide(s) included of {totalSlides} total.");

            if (recurring.Count > 0)
            {
                sb.AppendLine("RECURRING TEXT (appears on most slides; listed once here, omitted below):");
                foreach (KeyValuePair<string, List<int>> pair in recurring)
                {
                    List<int> slides = pair.Value;
                    // Only the lowest and highest slide numbers are printed, so text on slides 2,
                    // 3 and 9 reads "slides 2-9".
                    sb.AppendLine($"- \"{pair.Key}\" (slides {slides.Min()}-{slides.Max()})");
                }
            }

            foreach (SlideBlock block in blocks)
            {
                sb.AppendLine();
                sb.AppendLine($"=== SLIDE {block.Number} ===");
                if (!string.IsNullOrEmpty(block.Title))
                    sb.AppendLine("TITLE: " + block.Title);

                // Tracks whether the previous line, kept or not, was a TABLE marker, so the line
                // after the marker can be kept in numeric mode.
                bool lastWasTableMarker = false;
                foreach (ShapeEntry entry in block.Entries)
                {
                    if (entry.IsTitle)
                        continue; // already emitted under TITLE:
                    // Keys are matched exactly (ordinal), so recurring text is dropped only where
                    // the joined text is identical to the listed one.
                    if (entry.DedupeKey != null && recurring.ContainsKey(entry.DedupeKey))
                        continue;
                    foreach (string line in entry.Lines)
                    {
                        if (options.NumericContentOnly &&
                            !KeepInNumericMode(line, lastWasTableMarker))
                        {
                            // The flag is updated even for dropped lines so it always reflects the
                            // line just before the next one.
                            lastWasTableMarker = line.StartsWith("TABLE ", StringComparison.Ordinal);
                            continue;
                        }
                        sb.AppendLine(line);
                        lastWasTableMarker = line.StartsWith("TABLE ", StringComparison.Ordinal);
                    }
                }

                if (!string.IsNullOrEmpty(block.Notes))
                    sb.AppendLine("NOTES: " + block.Notes.Replace("\n", " "));
            }

            return sb.ToString();
        }

        /// <summary>
        /// NumericContentOnly filter: keep all structured marker lines (TABLE/CHART/DIAGRAM prefixes); keep a
        /// table row directly following a TABLE marker; keep any remaining line containing a digit.
        /// Everything else is prose.
        /// </summary>
        private static bool KeepInNumericMode(string line, bool lastWasTableMarker)
        {
            if (line.StartsWith("TABLE ", StringComparison.Ordinal) ||
                line.StartsWith("CHART", StringComparison.Ordinal) ||
                line.StartsWith("DIAGRAM:", StringComparison.Ordinal))
                return true;
            // The flag is true only right after the marker, so the first row after the marker is
            // always kept; later rows need a digit like any other line.
            if (lastWasTableMarker && line.StartsWith("|", StringComparison.Ordinal))
                return true;
            foreach (char ch in line)
                if (char.IsDigit(ch))
                    return true;
            return false;
        }

        /// <summary>
        /// Converts a COM variant to strings with invariant culture: null gives an empty list, a
        /// scalar gives one item, and an array gives up to limit items in enumeration order.
        /// </summary>
        private static List<string> VariantItems(object value, int limit)
        {
            var values = new List<string>();
            if (value == null)
                return values;
            // Enumerating System.Array works for non-zero-based and multi-dimensional arrays as
            // well, visiting every element.
            var array = value as Array;
            if (array == null)
            {
                values.Add(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                return values;
            }
            foreach (object item in array)
            {
                if (values.Count >= limit)
                    break;
                values.Add(Convert.ToString(item, CultureInfo.InvariantCulture) ?? "");
            }
            return values;
        }

        /// <summary>
        /// Returns the displayed data-label text for a one-based point, or an empty string when the
        /// point has no label or any COM call fails.
        /// </summary>
        private static string TryGetChartPointLabel(dynamic series, int pointIndex)
        {
            object points = null;
            object point = null;
            object dataLabel = null;
            try
            {
                dynamic pointCollection = series.Points();
                points = pointCollection;
                dynamic current = pointCollection.Item(pointIndex);
                point = current;
                // Returning early still runs the finally block, which releases the point and the
                // points collection fetched so far.
                if (!current.HasDataLabel)
                    return "";
                dynamic label = current.DataLabel;
                dataLabel = label;
                return CollapseWhitespace(Convert.ToString(label.Text, CultureInfo.InvariantCulture));
            }
            catch
            {
                return "";
            }
            finally
            {
                // Releases in reverse order of acquisition; SafeRelease ignores nulls and non-COM
                // objects, so partially acquired chains are fine.
                SafeRelease(dataLabel);
                SafeRelease(point);
                SafeRelease(points);
            }
        }

        /// <summary>
        /// Handles layouts where a label such as a metric name and its number sit in separate text
        /// shapes, combining them as "label: value" for extraction.
        /// </summary>
        private static List<AiMetricMention> ExtractNearbyTextMetrics(SlideBlock block)
        {
            var mentions = new List<AiMetricMention>();
            // Only non-table, non-chart entries with text can serve as values or labels.
            var labelEntries = block.Entries.Where(e => e.SourceKind != "TABLE" && e.SourceKind != "CHART" && e.Lines.Count > 0)
                .ToList();
            foreach (ShapeEntry valueEntry in labelEntries)
            {
                string valueText = string.Join(" ", valueEntry.Lines);
                // A value shape must contain a value and no known metric name; one that already
                // names its metric needs no partner.
                if (!AiNativeMetricExtractor.ContainsValue(valueText) || AiNativeMetricExtractor.ContainsKnownMetric(valueText))
                    continue;
                // The label must be the opposite: a known metric name and no value; the closest
                // candidate under 180 points wins, and shapes with no geometric relation score
                // float.MaxValue and drop out.
                ShapeEntry label = labelEntries.Where(e => !ReferenceEquals(e, valueEntry) &&
                        !AiNativeMetricExtractor.ContainsValue(string.Join(" ", e.Lines)) &&
                        AiNativeMetricExtractor.ContainsKnownMetric(string.Join(" ", e.Lines)))
                    .Select(e => new { Entry = e, Distance = LabelDistance(e, valueEntry) })
                    .Where(x => x.Distance < 180f).OrderBy(x => x.Distance).Select(x => x.Entry).FirstOrDefault();
                if (label == null)
                    continue;
                string labelText = string.Join(" ", label.Lines);
                mentions.AddRange(AiNativeMetricExtractor.ExtractText(block.Number, labelText + ": " + valueText,
                    block.Title, "text '" + valueEntry.SourceName + "' near '" + label.SourceName + "'",
                    string.IsNullOrWhiteSpace(valueEntry.SourceKey) ? label.SourceKey : valueEntry.SourceKey));
            }
            return mentions;
        }

        /// <summary>
        /// Scores how well label sits before value, either on the same row to its left or above it
        /// in the same column; lower is closer.
        /// </summary>
        private static float LabelDistance(ShapeEntry label, ShapeEntry value)
        {
            float labelCenterY = label.Top + label.Height / 2f, valueCenterY = value.Top + value.Height / 2f;
            // Same-row case: centers within max(12, 75% of the taller height) and the label
            // starting no more than 8 points right of the value. Label Left 10, Width 100, Top 50,
            // Height 20 and value Left 130, Top 52, Height 20 give a 20-point gap plus a 2-point
            // offset, scoring 22.
            if (Math.Abs(labelCenterY - valueCenterY) <= Math.Max(12f, Math.Max(label.Height, value.Height) * .75f) &&
                label.Left <= value.Left + 8f)
                return Math.Max(0f, value.Left - (label.Left + label.Width)) + Math.Abs(labelCenterY - valueCenterY);
            float labelCenterX = label.Left + label.Width / 2f, valueCenterX = value.Left + value.Width / 2f;
            // Stacked case: label top at or above the value's top and horizontal centers within
            // 75% of the wider shape; score is the vertical gap plus a quarter of the horizontal
            // offset.
            if (label.Top <= value.Top && Math.Abs(labelCenterX - valueCenterX) <=
                Math.Max(label.Width, value.Width) * .75f)
                return Math.Max(0f, value.Top - (label.Top + label.Height)) +
                    Math.Abs(labelCenterX - valueCenterX) * .25f;
            return float.MaxValue;
        }

        /// <summary>
        /// Builds a metric source key from the shape's tags (names matched case-insensitively):
        /// "path|sheet|range" when sheet and range are set, otherwise the link id or an empty
        /// string.
        /// </summary>
        private static string ReadMetricSourceKey(Shape shape)
        {
            try
            {
                // Tags collection indices are one-based; a repeated name keeps the last value.
                var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i <= shape.Tags.Count; i++)
                    tags[shape.Tags.Name(i)] = shape.Tags.Value(i) ?? "";
                string path, sheet, range, link, count;
                tags.TryGetValue("FT_SourcePath", out path);
                tags.TryGetValue("FT_SourceSheet", out sheet);
                tags.TryGetValue("FT_SourceRange", out range);
                tags.TryGetValue("FT_LinkId", out link);
                tags.TryGetValue("FT_TextLinkCount", out count);
                int linkedRanges;
                // A shape tagged as linked to more than one range has no single source, so it gets
                // an empty key.
                if (int.TryParse(count, out linkedRanges) && linkedRanges > 1)
                    return "";
                // Path may be missing; for example sheet "Data" and range "B2" with no path give
                // "|Data|B2".
                return !string.IsNullOrWhiteSpace(sheet) && !string.IsNullOrWhiteSpace(range)
                    ? string.Join("|", path ?? "", sheet, range) : link ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string EscapeMarker(string value)
        {
            // Backslashes are escaped first so the backslashes added for quotes and pipes are not
            // doubled; a"b|c becomes a\"b\|c, and line breaks become spaces to keep each marker on
            // one line.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("|", "\\|")
                .Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Releases only real COM objects and ignores every failure, so it is safe to call from
        /// finally blocks with null or partially acquired values.
        /// </summary>
        private static void SafeRelease(object value)
        {
            try
            {
                if (value != null && System.Runtime.InteropServices.Marshal.IsComObject(value))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        #endregion

        #region Text and interop helpers

        /// <summary>
        /// Splits text into trimmed, non-empty lines; empty or whitespace input gives an empty
        /// list.
        /// </summary>
        private static List<string> SplitClean(string raw, int maxChars)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
                return lines;
            // Truncation happens before splitting, so the "…[truncated]" marker ends up on the
            // last kept line and counts toward no limit itself.
            if (raw.Length > maxChars)
                raw = raw.Substring(0, maxChars) + "…[truncated]";
            // PowerPoint uses CR between paragraphs and vertical tab for soft line breaks; CRLF
            // pairs become two breaks, and the empty line between them is dropped below.
            raw = raw.Replace('\v', '\n').Replace('\r', '\n'); // vertical tab + CR = paragraph/line breaks
            foreach (string line in raw.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0)
                    lines.Add(t);
            }
            return lines;
        }

        private static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var sb = new StringBuilder(text.Length);
            bool lastWasSpace = false;
            foreach (char ch in text)
            {
                if (char.IsWhiteSpace(ch) || ch == '\v')
                {
                    // Whitespace runs become one space and leading whitespace adds none; trailing
                    // whitespace is removed by the final Trim.
                    if (!lastWasSpace && sb.Length > 0)
                        sb.Append(' ');
                    lastWasSpace = true;
                }
                else
                {
                    sb.Append(ch);
                    lastWasSpace = false;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Used for COM property reads where any exception should yield a fallback value.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter, T fallback)
        {
            try { return getter(); }
            catch { return fallback; }
        }

        /// <summary>
        /// Boolean form of SafeGet: an exception counts as false, so an unreadable Has* property
        /// means the shape is not that kind.
        /// </summary>
        private static bool TryGet(Func<bool> check)
        {
            try { return check(); }
            catch { return false; }
        }

        #endregion
    }
}
