/*
 * Builds an in-memory description of an open PowerPoint presentation by reading it through the
 * Office interop object model: deck settings, slide master names, then each slide with its shapes,
 * text frames, paragraphs, runs, fill, line, effects, pictures, charts, tables and nested group
 * shapes. Build drives the walk and calls BuildSlide for each slide, which calls BuildShape for
 * each top-level shape; BuildShape recurses into group children. While shapes are built, the
 * shared DeckSnapshot also collects a colour inventory keyed by ARGB value. Nearly every property
 * read goes through the Safe* helpers or a local try/catch, so an unreadable value becomes a
 * default instead of aborting the walk. Every COM reference fetched along the way is released in a
 * finally block once it has been read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Shapes = Microsoft.Office.Interop.PowerPoint.Shapes;
using GroupShapes = Microsoft.Office.Interop.PowerPoint.GroupShapes;
using TextFrame2 = Microsoft.Office.Interop.PowerPoint.TextFrame2;
using FillFormat = Microsoft.Office.Interop.PowerPoint.FillFormat;
using LineFormat = Microsoft.Office.Interop.PowerPoint.LineFormat;
using PictureFormat = Microsoft.Office.Interop.PowerPoint.PictureFormat;

namespace Velrinex.PowerPoint.DeckCheck.Snapshot
{
    /// <summary>
    /// Walks the open PowerPoint presentation via interop and produces a complete
    /// DeckSnapshot for downstream analysis. COM references obtained along the way are
    /// released explicitly. Failures on individual properties fall back to default values
    /// rather than killing the snapshot.
    /// </summary>
    public sealed class DeckSnapshotService
    {
        /// <summary>
        /// Reports progress during snapshot capture. Reported once per slide.
        /// </summary>
        public sealed class Progress
        {
            /// <summary>
            /// Set to the 1-based index of the slide just processed, so with TotalSlides = 12 the
            /// reports run 1/12 through 12/12, including for slides that failed to snapshot.
            /// </summary>
            public int CompletedSlides { get; set; }
            public int TotalSlides { get; set; }
        }

        /// <summary>
        /// Build a snapshot of the presentation.
        /// </summary>
        /// <param name="presentation">The PowerPoint.Presentation to snapshot.</param>
        /// <param name="progress">Optional progress sink; called once per slide.</param>
        /// <param name="cancellationToken">Optional cancellation token; checked once per slide.
        /// When the token is cancelled the method throws OperationCanceledException.</param>
        public DeckSnapshot Build(Presentation presentation,
                                  System.IProgress<Progress> progress = null,
                                  System.Threading.CancellationToken cancellationToken = default)
        {
            // Only a null presentation throws here; every later failure is absorbed into default
            // values.
            if (presentation == null) throw new ArgumentNullException(nameof(presentation));

            // CapturedAt uses local time. If reading Name, FullName or PageSetup fails, the
            // helpers give an empty string or 0 rather than throwing.
            var snapshot = new DeckSnapshot
            {
                CapturedAt = DateTime.Now,
                PresentationName = SafeString(() => presentation.Name),
                FullPath = SafeString(() => presentation.FullName),
                SlideWidthPt = SafeFloat(() => presentation.PageSetup.SlideWidth),
                SlideHeightPt = SafeFloat(() => presentation.PageSetup.SlideHeight)
            };

            // Master names: walk the Designs collection, one Design per master.
            try
            {
                // The whole master-name block shares one outer catch, so an exception while
                // reading any Design ends collection for that design and every later one; names
                // already added are kept.
                var designs = presentation.Designs;
                try
                {
                    // Interop collections are 1-based, hence the loop from 1 to Count inclusive.
                    for (int i = 1; i <= designs.Count; i++)
                    {
                        Design design = null;
                        try
                        {
                            design = designs[i];
                            Master master = design.SlideMaster;
                            try
                            {
                                // The "Master i" fallback is used only when Name comes back null;
                                // an empty name is added as an empty string.
                                snapshot.SlideMasterNames.Add(master?.Name ?? $"Master {i}");
                            }
                            finally
                            {
                                ReleaseCom(master);
                            }
                        }
                        finally
                        {
                            ReleaseCom(design);
                        }
                    }
                }
                finally
                {
                    // Released last, after every Design and Master taken from it has been released
                    // in the inner finally blocks.
                    ReleaseCom(designs);
                }
            }
            catch (Exception ex)
            {
                Log("theme extraction", ex);
            }

            int total;
            // If the slide count cannot be read, total is 0, the loop is skipped and the snapshot
            // has no slides.
            try { total = presentation.Slides.Count; } catch { total = 0; }

            for (int i = 1; i <= total; i++)
            {
                // Cancellation is checked once per slide.
                cancellationToken.ThrowIfCancellationRequested();
                // Cancellation is thrown before the slide is fetched, so the exception leaves
                // Build and the partly filled snapshot is not returned.
                Slide slide = null;
                try
                {
                    // A slide that throws here or in BuildSlide is left out of Slides entirely, so
                    // the list can be shorter than total and Index values can have gaps.
                    slide = presentation.Slides[i];
                    var slideSnap = BuildSlide(slide, i, snapshot);
                    snapshot.Slides.Add(slideSnap);
                }
                catch (Exception ex)
                {
                    Log($"slide {i}", ex);
                }
                finally
                {
                    // Progress is reported from the finally block, so every slide, failed or not,
                    // produces exactly one report.
                    ReleaseCom(slide);
                    progress?.Report(new Progress { CompletedSlides = i, TotalSlides = total });
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Reads slide-level properties, then builds each top-level shape, then derives WordCount
        /// and HasInk from the finished shape list. Layout, master, timeline and shape reads each
        /// sit in their own try block, so a failure in one leaves the others intact.
        /// </summary>
        private SlideSnapshot BuildSlide(Slide slide, int index, DeckSnapshot deck)
        {
            var snap = new SlideSnapshot { Index = index };
            snap.Name = SafeString(() => slide.Name);
            // Hidden is read through SlideShowTransition; if it can't be read the slide is treated
            // as visible.
            snap.IsHidden = SafeBool(() => slide.SlideShowTransition.Hidden == MsoTriState.msoTrue);

            try
            {
                // Layout and master are released right after their names are read, so no reference
                // outlives this method.
                var layout = slide.CustomLayout;
                try { snap.LayoutName = SafeString(() => layout.Name); }
                finally { ReleaseCom(layout); }
            }
            catch (Exception ex) { Log($"slide {index} layout", ex); }

            try
            {
                var master = slide.Master;
                try { snap.MasterName = SafeString(() => master.Name); }
                finally { ReleaseCom(master); }
            }
            catch (Exception ex) { Log($"slide {index} master", ex); }

            try
            {
                // HasAnimation is true when the main animation sequence holds at least one effect;
                // if the timeline can't be read it stays false.
                var timeLine = slide.TimeLine;
                try
                {
                    var seq = timeLine.MainSequence;
                    try { snap.HasAnimation = seq.Count > 0; }
                    finally { ReleaseCom(seq); }
                }
                finally { ReleaseCom(timeLine); }
            }
            catch { /* animation detection is non-critical */ }

            Shapes shapes = null;
            try
            {
                // The count is read once before the loop; the shape collection is released in the
                // outer finally after every shape has been visited.
                shapes = slide.Shapes;
                int count = shapes.Count;
                for (int s = 1; s <= count; s++)
                {
                    Shape shape = null;
                    try
                    {
                        shape = shapes[s];
                        // Shape ids are "slide.position", for example the second shape on slide 3
                        // is "3.2"; BuildShape extends this for group children.
                        var shapeSnap = BuildShape(shape, $"{index}.{s}", parentId: null, deck, index);
                        if (shapeSnap != null)
                        {
                            snap.Shapes.Add(shapeSnap);
                            // Only the first title or centre-title placeholder with non-empty text
                            // sets TitleText. If an earlier title has empty text, a later one can
                            // still fill it. Group children are not checked.
                            if (IsTitlePlaceholder(shapeSnap) && string.IsNullOrEmpty(snap.TitleText))
                                snap.TitleText = shapeSnap.TextFrame?.PlainText;
                        }
                    }
                    catch (Exception ex) { Log($"shape {index}.{s}", ex); }
                    finally { ReleaseCom(shape); }
                }
            }
            catch (Exception ex) { Log($"slide {index} shapes", ex); }
            finally { ReleaseCom(shapes); }

            // Sums word counts of top-level shapes only; text inside group children is not
            // included in the slide total.
            snap.WordCount = snap.Shapes.Sum(sh => sh.TextFrame?.WordCount ?? 0);
            // Also looks only at top-level shapes, so ink nested inside a group does not set
            // HasInk.
            snap.HasInk = snap.Shapes.Any(sh => sh.Kind == ShapeKind.Ink);
            return snap;
        }

        /// <summary>
        /// Compares the stored placeholder type as an int against the two title kinds;
        /// non-placeholders carry -1 and never match.
        /// </summary>
        private static bool IsTitlePlaceholder(ShapeSnapshot s)
        {
            return s.IsPlaceholder && (s.PlaceholderType == (int)PpPlaceholderType.ppPlaceholderTitle
                                        || s.PlaceholderType == (int)PpPlaceholderType.ppPlaceholderCenterTitle);
        }

        /// <summary>
        /// Builds one shape and, for groups, its children recursively with ids like "3.2.1" whose
        /// ParentShapeId is "3.2". Each section is read inside its own try, so a failing fill,
        /// line, effect, picture, chart or table read leaves only that part empty. Colours are
        /// registered for each shape, including every nested child, once its own snapshot is
        /// complete.
        /// </summary>
        private ShapeSnapshot BuildShape(Shape shape, string id, string parentId, DeckSnapshot deck, int slideIndex)
        {
            if (shape == null) return null;

            var snap = new ShapeSnapshot { Id = id, ParentShapeId = parentId };
            snap.Name = SafeString(() => shape.Name);
            // If Type can't be read it becomes 0, which MapKind does not list, so Kind falls to
            // Unknown.
            snap.MsoShapeType = SafeInt(() => (int)shape.Type);
            // -1 marks an AutoShapeType that could not be read, as opposed to a real value.
            snap.AutoShapeType = SafeInt(() => (int)shape.AutoShapeType, -1);
            snap.Kind = MapKind((MsoShapeType)snap.MsoShapeType);
            snap.LeftPt = SafeFloat(() => shape.Left);
            snap.TopPt = SafeFloat(() => shape.Top);
            snap.WidthPt = SafeFloat(() => shape.Width);
            snap.HeightPt = SafeFloat(() => shape.Height);
            snap.Rotation = SafeFloat(() => shape.Rotation);
            // Visibility defaults to true, so a shape whose Visible property can't be read is
            // treated as shown.
            snap.Visible = SafeBool(() => shape.Visible == MsoTriState.msoTrue, defaultValue: true);
            snap.AlternativeText = SafeString(() => shape.AlternativeText);
            // Falls back to 0 when ZOrderPosition can't be read.
            snap.ZOrder = SafeInt(() => shape.ZOrderPosition);

            try
            {
                // PlaceholderFormat is only touched for placeholders; every other shape, and any
                // shape where this read fails, gets PlaceholderType -1.
                bool isPlaceholder = shape.Type == MsoShapeType.msoPlaceholder;
                snap.IsPlaceholder = isPlaceholder;
                if (isPlaceholder)
                {
                    var phFormat = shape.PlaceholderFormat;
                    try { snap.PlaceholderType = (int)phFormat.Type; }
                    finally { ReleaseCom(phFormat); }
                }
                else snap.PlaceholderType = -1;
            }
            catch { snap.PlaceholderType = -1; }

            // Text frame
            if (SafeBool(() => shape.HasTextFrame == MsoTriState.msoTrue))
            {
                TextFrame2 tf = null;
                try
                {
                    // TextFrame2 is used so BuildTextFrame can read paragraphs and runs through
                    // TextRange2; the frame is released after it has been fully read.
                    tf = shape.TextFrame2;
                    snap.TextFrame = BuildTextFrame(tf);
                }
                catch (Exception ex) { Log($"{id} text frame", ex); }
                finally { ReleaseCom(tf); }
            }

            // Fill
            try { snap.Fill = BuildFill(shape); } catch (Exception ex) { Log($"{id} fill", ex); }

            // Line
            try { snap.Line = BuildLine(shape); } catch (Exception ex) { Log($"{id} line", ex); }

            // Effects
            try { snap.Effects = BuildEffects(shape); } catch (Exception ex) { Log($"{id} effects", ex); }

            // Picture
            if (snap.Kind == ShapeKind.Picture)
            {
                // Picture details are read only when Kind is Picture, which covers both embedded
                // and linked pictures.
                try { snap.Picture = BuildPicture(shape); }
                catch (Exception ex) { Log($"{id} picture", ex); }
            }

            // Chart
            if (SafeBool(() => shape.HasChart == MsoTriState.msoTrue))
            {
                // Chart and table are gated by HasChart and HasTable rather than Kind, so a
                // placeholder holding a chart or table is still captured.
                try { snap.Chart = BuildChart(shape); }
                catch (Exception ex) { Log($"{id} chart", ex); }
            }

            // Table
            if (SafeBool(() => shape.HasTable == MsoTriState.msoTrue))
            {
                try { snap.Table = BuildTable(shape); }
                catch (Exception ex) { Log($"{id} table", ex); }
            }

            // Group children
            if (snap.Kind == ShapeKind.Group)
            {
                // GroupChildren stays null for non-groups and is an empty list for a group whose
                // items can't be read.
                snap.GroupChildren = new List<ShapeSnapshot>();
                GroupShapes groupItems = null;
                try
                {
                    groupItems = shape.GroupItems;
                    int childCount = groupItems.Count;
                    for (int c = 1; c <= childCount; c++)
                    {
                        Shape child = null;
                        try
                        {
                            child = groupItems[c];
                            // The child id appends the 1-based item position to the parent id, and
                            // the same deck and slide index are passed so the children's colours
                            // are counted too.
                            var childSnap = BuildShape(child, $"{id}.{c}", parentId: id, deck, slideIndex);
                            if (childSnap != null) snap.GroupChildren.Add(childSnap);
                        }
                        catch (Exception ex) { Log($"{id} child {c}", ex); }
                        finally { ReleaseCom(child); }
                    }
                }
                catch (Exception ex) { Log($"{id} group", ex); }
                finally { ReleaseCom(groupItems); }
            }

            // Color inventory bookkeeping
            RegisterColors(snap, deck, slideIndex);

            return snap;
        }

        /// <summary>
        /// Folds interop shape types into the smaller ShapeKind set: embedded and linked pictures
        /// both become Picture, embedded and linked OLE objects both become Ole, and any unlisted
        /// type becomes Unknown.
        /// </summary>
        private static ShapeKind MapKind(MsoShapeType t)
        {
            switch (t)
            {
                case MsoShapeType.msoAutoShape: return ShapeKind.AutoShape;
                case MsoShapeType.msoTextBox: return ShapeKind.TextBox;
                case MsoShapeType.msoPicture: return ShapeKind.Picture;
                case MsoShapeType.msoLinkedPicture: return ShapeKind.Picture;
                case MsoShapeType.msoChart: return ShapeKind.Chart;
                case MsoShapeType.msoTable: return ShapeKind.Table;
                case MsoShapeType.msoGroup: return ShapeKind.Group;
                case MsoShapeType.msoLine: return ShapeKind.Line;
                case MsoShapeType.msoFreeform: return ShapeKind.Freeform;
                case MsoShapeType.msoSmartArt: return ShapeKind.SmartArt;
                case MsoShapeType.msoMedia: return ShapeKind.Media;
                case MsoShapeType.msoInk: return ShapeKind.Ink;
                case MsoShapeType.msoEmbeddedOLEObject: return ShapeKind.Ole;
                case MsoShapeType.msoLinkedOLEObject: return ShapeKind.Ole;
                case MsoShapeType.msoPlaceholder: return ShapeKind.Placeholder;
                default: return ShapeKind.Unknown;
            }
        }

        /// <summary>
        /// Reads margins and layout settings first, then the full text and word count, then one
        /// ParagraphSnapshot per paragraph. If a single paragraph fails it is skipped; if the text
        /// range itself fails, PlainText, HasText and Paragraphs keep whatever was set before the
        /// failure.
        /// </summary>
        private TextFrameSnapshot BuildTextFrame(TextFrame2 tf)
        {
            var snap = new TextFrameSnapshot
            {
                MarginLeftPt = SafeFloat(() => tf.MarginLeft),
                MarginTopPt = SafeFloat(() => tf.MarginTop),
                MarginRightPt = SafeFloat(() => tf.MarginRight),
                MarginBottomPt = SafeFloat(() => tf.MarginBottom),
                WordWrap = MapWordWrap(SafeBool(() => tf.WordWrap == MsoTriState.msoTrue, true)),
                AutoSize = MapAutoSize(SafeInt(() => (int)tf.AutoSize)),
                VerticalAnchor = MapVAnchor(SafeInt(() => (int)tf.VerticalAnchor)),
                Orientation = MapOrientation(SafeInt(() => (int)tf.Orientation))
            };

            TextRange2 range = null;
            try
            {
                // The range covers the whole text of the frame; PlainText is never null because
                // SafeString returns an empty string on failure.
                range = tf.TextRange;
                snap.PlainText = SafeString(() => range.Text);
                // A frame holding only spaces or line breaks counts as having no text.
                snap.HasText = !string.IsNullOrWhiteSpace(snap.PlainText);
                snap.WordCount = CountWords(snap.PlainText);

                TextRange2 paragraphs = null;
                try
                {
                    // The (-1, -1) arguments are used only to read how many paragraphs there are;
                    // each paragraph is then fetched separately by position with length 1.
                    paragraphs = range[-1, -1];
                    int paraCount = paragraphs.Count;
                    for (int p = 1; p <= paraCount; p++)
                    {
                        TextRange2 pRange = null;
                        try
                        {
                            // Paragraph p is passed on as its own range; its 1-based position goes
                            // to BuildParagraph as the index argument.
                            pRange = range[p, 1];
                            snap.Paragraphs.Add(BuildParagraph(pRange, p));
                        }
                        catch (Exception ex) { Log($"paragraph {p}", ex); }
                        finally { ReleaseCom(pRange); }
                    }
                }
                finally { ReleaseCom(paragraphs); }
            }
            catch (Exception ex) { Log($"text range", ex); }
            finally { ReleaseCom(range); }

            return snap;
        }

        /// <summary>
        /// Reads format values, line spacing and bullet for one paragraph, then adds its runs. A
        /// failure reading the format leaves those fields at their defaults, but the runs are still
        /// collected because SafeGetRuns runs after the format block.
        /// </summary>
        private ParagraphSnapshot BuildParagraph(TextRange2 pRange, int index)
        {
            var snap = new ParagraphSnapshot { Text = SafeString(() => pRange.Text) };
            ParagraphFormat2 fmt = null;
            try
            {
                fmt = pRange.ParagraphFormat;
                snap.IndentLevel = SafeInt(() => fmt.IndentLevel);
                snap.SpaceBeforePt = SafeFloat(() => fmt.SpaceBefore);
                snap.SpaceAfterPt = SafeFloat(() => fmt.SpaceAfter);
                snap.LeftMarginPt = SafeFloat(() => fmt.LeftIndent);
                snap.FirstLineIndentPt = SafeFloat(() => fmt.FirstLineIndent);
                snap.Alignment = MapHAlign(SafeInt(() => (int)fmt.Alignment));

                // Line spacing: values between 1 and 10 are treated as a multiple
                // (1.0 = single); anything else is treated as an absolute point value.
                float raw = SafeFloat(() => fmt.SpaceWithin);
                // A raw value of 0, which is also what a failed read returns, sets neither spacing
                // field.
                if (raw != 0f)
                {
                    // For example 1.5 is stored as LineSpacingMultiple 1.5, while 18 is stored as
                    // LineSpacingPt 18; 0.5 falls outside 1–10 and is stored as 0.5 points.
                    if (raw >= 1f && raw <= 10f) snap.LineSpacingMultiple = raw;
                    else snap.LineSpacingPt = raw;
                }

                BulletFormat2 bullet = null;
                try
                {
                    // The bullet is read in its own try so a refused bullet leaves Bullet null
                    // without discarding the format values already read.
                    bullet = fmt.Bullet;
                    snap.Bullet = BuildBullet(bullet);
                }
                catch { /* bullet access may be refused */ }
                finally { ReleaseCom(bullet); }
            }
            catch (Exception ex) { Log($"paragraph format", ex); }
            finally { ReleaseCom(fmt); }

            // Runs
            foreach (var run in SafeGetRuns(pRange)) snap.Runs.Add(run);

            return snap;
        }

        /// <summary>
        /// RelativeSize is a fraction, so 1.0 becomes SizePercent 100 and 0.75 becomes 75; an
        /// unreadable size gives 0. The number style is stored as the decimal text of its int
        /// value, "0" when unreadable, and numbering starts at 1 when StartValue can't be read.
        /// </summary>
        private BulletSnapshot BuildBullet(BulletFormat2 bf)
        {
            return new BulletSnapshot
            {
                Kind = MapBulletKind(SafeInt(() => (int)bf.Type)),
                Character = SafeString(() => bf.Character.ToString()),
                FontName = SafeString(() => bf.Font?.Name),
                SizePercent = SafeFloat(() => bf.RelativeSize) * 100f,
                NumberStartAt = SafeInt(() => bf.StartValue, 1),
                NumberStyle = SafeInt(() => (int)bf.Style, 0).ToString()
            };
        }

        /// <summary>
        /// Returns one RunSnapshot per formatting run in the paragraph; a run that fails to build
        /// is skipped and the rest are kept.
        /// </summary>
        private List<RunSnapshot> SafeGetRuns(TextRange2 pRange)
        {
            var runs = new List<RunSnapshot>();
            TextRange2 collection = null;
            try
            {
                // As with paragraphs, the (-1, -1) call is used only for its Count; each run is
                // then fetched by position with length 1.
                collection = pRange.get_Runs(-1, -1);
                int count = collection.Count;
                for (int r = 1; r <= count; r++)
                {
                    TextRange2 rangeRun = null;
                    try
                    {
                        rangeRun = pRange.get_Runs(r, 1);
                        var rs = BuildRun(rangeRun);
                        runs.Add(rs);
                    }
                    catch (Exception ex) { Log($"run {r}", ex); }
                    finally { ReleaseCom(rangeRun); }
                }
            }
            catch
            {
                // Fall back to a single run from the paragraph text.
                try { runs.Add(BuildRun(pRange)); } catch { }
            }
            finally { ReleaseCom(collection); }
            // If the run collection can't be read at all, the list holds one run built from the
            // whole paragraph, or nothing if that also fails.
            return runs;
        }

        /// <summary>
        /// Reads text and character formatting from a run; the font colour is only set for a solid
        /// fill with an explicit RGB colour, and a theme colour only sets IsFontColorSchemeDriven.
        /// </summary>
        private RunSnapshot BuildRun(TextRange2 r)
        {
            var snap = new RunSnapshot();
            snap.Text = SafeString(() => r.Text);
            Font2 font = null;
            try
            {
                font = r.Font;
                snap.FontName = SafeString(() => font.Name);
                snap.SizePt = SafeFloat(() => font.Size);
                snap.Bold = SafeBool(() => font.Bold == MsoTriState.msoTrue);
                snap.Italic = SafeBool(() => font.Italic == MsoTriState.msoTrue);
                // Any non-zero underline style, whatever its kind, counts as underlined.
                snap.Underline = SafeBool(() => (uint)(int)font.UnderlineStyle != 0u);
                // Only single and double strike count; any other Strike value, or a failed read,
                // gives false.
                snap.Strikethrough = SafeBool(() => font.Strike == MsoTextStrike.msoSingleStrike || font.Strike == MsoTextStrike.msoDoubleStrike);
                snap.Superscript = SafeBool(() => font.Subscript == 0 && font.BaselineOffset < 0f);
                snap.Subscript = SafeBool(() => font.BaselineOffset > 0f);

                // Font color. An explicit RGB color is captured; a theme scheme color
                // is only flagged as scheme-driven.
                try
                {
                    var fill = font.Fill;
                    try
                    {
                        // Gradient, pattern and other non-solid font fills leave FontColor empty
                        // and the scheme flag false.
                        if (fill.Type == MsoFillType.msoFillSolid)
                        {
                            var fc = fill.ForeColor;
                            try
                            {
                                // An RGB value passes through RgbToColor, which reorders its
                                // bytes; scheme colours are not resolved to a concrete value.
                                if (fc.Type == MsoColorType.msoColorTypeRGB)
                                    snap.FontColor = RgbToColor(fc.RGB);
                                else if (fc.Type == MsoColorType.msoColorTypeScheme)
                                    snap.IsFontColorSchemeDriven = true;
                            }
                            finally { ReleaseCom(fc); }
                        }
                    }
                    finally { ReleaseCom(fill); }
                }
                catch { /* fill access may be refused */ }
            }
            catch (Exception ex) { Log("run font", ex); }
            finally { ReleaseCom(font); }
            return snap;
        }

        /// <summary>
        /// If the fill type can't be read it is assumed Solid, so the foreground colour is still
        /// tried. The Has* flags are set from the raw type number; a failure anywhere leaves the
        /// remaining fields at their defaults.
        /// </summary>
        private FillSnapshot BuildFill(Shape shape)
        {
            var snap = new FillSnapshot();
            FillFormat fill = null;
            try
            {
                fill = shape.Fill;
                int typeRaw = SafeInt(() => (int)fill.Type, (int)MsoFillType.msoFillSolid);
                snap.Kind = MapFillKind((MsoFillType)typeRaw);
                snap.Transparency = SafeFloat(() => fill.Transparency);
                // SolidColor is set only for solid fills; if RGB can't be read, SafeInt gives 0,
                // which RgbToColor turns into opaque black.
                if (snap.Kind == FillKind.Solid)
                {
                    var fc = fill.ForeColor;
                    try { snap.SolidColor = RgbToColor(SafeInt(() => fc.RGB)); }
                    finally { ReleaseCom(fc); }
                }
                // HasPicture is true for both textured and picture fills, which MapFillKind keeps
                // apart as Texture and Picture.
                snap.HasGradient = typeRaw == (int)MsoFillType.msoFillGradient;
                snap.HasPattern = typeRaw == (int)MsoFillType.msoFillPatterned;
                snap.HasPicture = typeRaw == (int)MsoFillType.msoFillTextured || typeRaw == (int)MsoFillType.msoFillPicture;
            }
            catch { /* noop */ }
            finally { ReleaseCom(fill); }
            return snap;
        }

        /// <summary>
        /// Captures visibility, weight, transparency and colour of the outline. The colour is
        /// recorded even when the line is hidden; RegisterColors only counts it when Visible is
        /// true.
        /// </summary>
        private LineSnapshot BuildLine(Shape shape)
        {
            var snap = new LineSnapshot();
            LineFormat line = null;
            try
            {
                line = shape.Line;
                snap.Visible = SafeBool(() => line.Visible == MsoTriState.msoTrue);
                snap.WeightPt = SafeFloat(() => line.Weight);
                snap.Transparency = SafeFloat(() => line.Transparency);
                // As with fills, an unreadable RGB becomes 0 and so opaque black.
                var fc = line.ForeColor;
                try { snap.Color = RgbToColor(SafeInt(() => fc.RGB)); }
                finally { ReleaseCom(fc); }
            }
            catch { /* noop */ }
            finally { ReleaseCom(line); }
            return snap;
        }

        /// <summary>
        /// Each effect is read in its own try, so one unsupported effect leaves only its own flag
        /// false and the others are still read.
        /// </summary>
        private EffectSnapshot BuildEffects(Shape shape)
        {
            var snap = new EffectSnapshot();
            try
            {
                var sh = shape.Shadow;
                try { snap.HasShadow = SafeBool(() => sh.Visible == MsoTriState.msoTrue); }
                finally { ReleaseCom(sh); }
            }
            catch { /* noop */ }
            try
            {
                var glow = shape.Glow;
                // A radius above 0.1 counts as a glow, so tiny values are ignored; the same
                // threshold is used for soft edges.
                try { snap.HasGlow = SafeFloat(() => glow.Radius) > 0.1f; }
                finally { ReleaseCom(glow); }
            }
            catch { /* noop */ }
            try
            {
                var refl = shape.Reflection;
                // Reflection counts when its size exceeds 0.01 or its transparency is under 0.99.
                // Transparency defaults to 1 on failure so an unreadable value does not count as a
                // reflection.
                try { snap.HasReflection = SafeFloat(() => refl.Size) > 0.01f || SafeFloat(() => refl.Transparency, 1f) < 0.99f; }
                finally { ReleaseCom(refl); }
            }
            catch { /* noop */ }
            try
            {
                var soft = shape.SoftEdge;
                try { snap.HasSoftEdge = SafeFloat(() => soft.Radius) > 0.1f; }
                finally { ReleaseCom(soft); }
            }
            catch { /* noop */ }
            try
            {
                var threeD = shape.ThreeD;
                try
                {
                    snap.HasThreeD = SafeBool(() => threeD.Visible == MsoTriState.msoTrue);
                    // A bevel on either the top or bottom face sets HasBevel; if either bevel type
                    // can't be read the flag is false.
                    snap.HasBevel = SafeBool(() => threeD.BevelTopType != MsoBevelType.msoBevelNone || threeD.BevelBottomType != MsoBevelType.msoBevelNone);
                }
                finally { ReleaseCom(threeD); }
            }
            catch { /* noop */ }
            return snap;
        }

        /// <summary>
        /// Crop values are read in points from PictureFormat; the colour mode maps through
        /// MapPictureColor and becomes Automatic for unknown values.
        /// </summary>
        private PictureSnapshot BuildPicture(Shape shape)
        {
            var snap = new PictureSnapshot();
            PictureFormat pf = null;
            try
            {
                pf = shape.PictureFormat;
                snap.CropLeftPt = SafeFloat(() => pf.CropLeft);
                snap.CropTopPt = SafeFloat(() => pf.CropTop);
                snap.CropRightPt = SafeFloat(() => pf.CropRight);
                snap.CropBottomPt = SafeFloat(() => pf.CropBottom);
                snap.ScaleWidthPercent = 100f;
                snap.ScaleHeightPercent = 100f;
                snap.IsDistorted = false;
                snap.ColorType = MapPictureColor(SafeInt(() => (int)pf.ColorType));
            }
            catch { /* noop */ }
            finally { ReleaseCom(pf); }
            return snap;
        }

        /// <summary>
        /// Reads the chart's title, legend and type, leaving defaults in place if the chart can't
        /// be read.
        /// </summary>
        private ChartSnapshot BuildChart(Shape shape)
        {
            var snap = new ChartSnapshot();
            try
            {
                // The chart is read late-bound through dynamic; a member that isn't found throws
                // at runtime and is caught by the Safe* helper around that read.
                dynamic chart = shape.Chart;
                try
                {
                    snap.HasTitle = SafeBool(() => (bool)chart.HasTitle);
                    if (snap.HasTitle) try { snap.Title = SafeString(() => (string)chart.ChartTitle.Text); } catch { }
                    snap.HasLegend = SafeBool(() => (bool)chart.HasLegend);
                    snap.ChartType = SafeString(() => ((object)chart.ChartType).ToString());
                }
                finally { ReleaseCom((object)chart); }
            }
            catch { /* chart unreadable */ }
            return snap;
        }

        /// <summary>
        /// Only row and column counts are captured; each is 0 if it can't be read.
        /// </summary>
        private TableSnapshot BuildTable(Shape shape)
        {
            var snap = new TableSnapshot();
            Table table = null;
            try
            {
                table = shape.Table;
                snap.RowCount = SafeInt(() => table.Rows.Count);
                snap.ColumnCount = SafeInt(() => table.Columns.Count);
            }
            catch { /* noop */ }
            finally { ReleaseCom(table); }
            return snap;
        }

        /// <summary>
        /// Adds the shape's fill, font and line colours to the deck-wide inventory; a colour can
        /// appear under several surfaces for the same shape.
        /// </summary>
        private void RegisterColors(ShapeSnapshot s, DeckSnapshot deck, int slideIndex)
        {
            // Skips a fill colour with alpha 0, such as default(Color); colours from RgbToColor
            // are always opaque and pass. The shape's total word count is attached to the fill
            // usage.
            if (s.Fill?.SolidColor is Color fillColor && fillColor.A != 0)
                AddColorUsage(deck, fillColor, ColorSurface.Fill, slideIndex, s, words: s.TextFrame?.WordCount ?? 0);

            if (s.TextFrame?.Paragraphs != null)
            {
                foreach (var p in s.TextFrame.Paragraphs)
                {
                    foreach (var r in p.Runs)
                    {
                        // Each run with an explicit RGB colour adds its own usage, so a text box
                        // with three red runs raises red's ShapeCount by three.
                        if (r.FontColor is Color c)
                            AddColorUsage(deck, c, ColorSurface.Font, slideIndex, s, words: string.IsNullOrWhiteSpace(r.Text) ? 0 : CountWords(r.Text));
                    }
                }
            }

            // Only visible lines contribute a line colour.
            if (s.Line?.Color is Color lineColor && s.Line.Visible)
                AddColorUsage(deck, lineColor, ColorSurface.Line, slideIndex, s, words: 0);
        }

        /// <summary>
        /// Finds or creates the ColorUsage for this colour's ARGB value, then raises its ShapeCount
        /// and records where it was seen. Only fill usages add to WordCount; font and line usages
        /// add a location and a count but no words. For example, two shapes with the same blue fill
        /// and 10 and 5 words give one entry with ShapeCount 2 and WordCount 15.
        /// </summary>
        private static void AddColorUsage(DeckSnapshot deck, Color c, ColorSurface surface, int slideIndex, ShapeSnapshot shape, int words)
        {
            // Keying by ARGB makes equal colours from different shapes or surfaces share one
            // entry.
            int argb = c.ToArgb();
            if (!deck.ColorInventory.TryGetValue(argb, out var usage))
            {
                usage = new ColorUsage { Color = c };
                deck.ColorInventory[argb] = usage;
            }
            usage.ShapeCount++;
            if (surface == ColorSurface.Fill) usage.WordCount += words;
            usage.Locations.Add(new ColorUsageLocation
            {
                SlideIndex = slideIndex,
                ShapeId = shape.Id,
                ShapeName = shape.Name,
                Surface = surface,
                DisplayLabel = shape.Name ?? "Shape"
            });
        }

        /// <summary>
        /// Counts runs of non-whitespace characters, so "Q3 revenue — up" gives 4 because the dash
        /// counts as a word.
        /// </summary>
        private static int CountWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            return Regex.Matches(text, @"\S+").Count;
        }

        /// <summary>
        /// Turns a 0x00BBGGRR colour integer into an opaque Color. For example 0x0000FF gives red
        /// 255, green 0, blue 0, and 0xFF0000 gives pure blue.
        /// </summary>
        private static Color RgbToColor(int rgb)
        {
            // VBA color values are stored as 0x00BBGGRR
            int r = rgb & 0xFF;
            // The top byte is ignored; Color.FromArgb with three arguments always sets alpha to
            // 255.
            int g = (rgb >> 8) & 0xFF;
            int b = (rgb >> 16) & 0xFF;
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Collapses both a thrown exception and a null result to an empty string, so string fields
        /// filled through it are never null.
        /// </summary>
        private static string SafeString(Func<string> f)
        {
            try { return f() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The default lets callers pick an out-of-band value, such as -1 for AutoShapeType or 1
        /// for a bullet's start number.
        /// </summary>
        private static int SafeInt(Func<int> f, int defaultValue = 0)
        {
            try { return f(); }
            catch { return defaultValue; }
        }

        private static float SafeFloat(Func<float> f, float defaultValue = 0f)
        {
            try { return f(); }
            catch { return defaultValue; }
        }

        private static bool SafeBool(Func<bool> f, bool defaultValue = false)
        {
            try { return f(); }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Releases a COM object reference, ignoring any failure.
        /// </summary>
        private static void ReleaseCom(object o)
        {
            // Null is skipped and non-COM objects are left alone; for a COM object,
            // ReleaseComObject lowers the count of references held on it, and any exception is
            // swallowed.
            if (o == null) return;
            try { if (System.Runtime.InteropServices.Marshal.IsComObject(o)) System.Runtime.InteropServices.Marshal.ReleaseComObject(o); }
            catch { /* ignore */ }
        }

        private static void Log(string context, Exception ex) { /* placeholder hook for verbose log */ }

        #region enum mapping

        /// <summary>
        /// -2 maps to Mixed; any other unlisted value, including 0 from a failed read, maps to
        /// None.
        /// </summary>
        private static AutoSizeMode MapAutoSize(int v) => v switch
        {
            0 => AutoSizeMode.None,
            1 => AutoSizeMode.ShrinkOnOverflow,
            2 => AutoSizeMode.ResizeShapeToFitText,
            -2 => AutoSizeMode.Mixed,
            _ => AutoSizeMode.None,
        };

        private static WordWrapMode MapWordWrap(bool ww) => ww ? WordWrapMode.On : WordWrapMode.Off;

        /// <summary>
        /// 0 from a failed read and any unlisted value fall back to Top.
        /// </summary>
        private static VerticalAnchor MapVAnchor(int v) => v switch
        {
            1 => VerticalAnchor.Top,
            2 => VerticalAnchor.Middle,
            3 => VerticalAnchor.Bottom,
            4 => VerticalAnchor.TopCentered,
            5 => VerticalAnchor.MiddleCentered,
            6 => VerticalAnchor.BottomCentered,
            _ => VerticalAnchor.Top,
        };

        /// <summary>
        /// Only three orientations are told apart; anything else, including rotated or unreadable
        /// values, becomes Horizontal.
        /// </summary>
        private static TextOrientation MapOrientation(int v) => v switch
        {
            1 => TextOrientation.Horizontal,
            5 => TextOrientation.Vertical,
            6 => TextOrientation.VerticalFarEast,
            _ => TextOrientation.Horizontal,
        };

        /// <summary>
        /// Unlisted values, including 0 from a failed read, fall back to Left.
        /// </summary>
        private static ParagraphAlignment MapHAlign(int v) => v switch
        {
            1 => ParagraphAlignment.Left,
            2 => ParagraphAlignment.Center,
            3 => ParagraphAlignment.Right,
            4 => ParagraphAlignment.Justify,
            5 => ParagraphAlignment.Distribute,
            _ => ParagraphAlignment.Left,
        };

        /// <summary>
        /// Any fill type not listed, such as a mixed value, maps to None.
        /// </summary>
        private static FillKind MapFillKind(MsoFillType t) => t switch
        {
            MsoFillType.msoFillSolid => FillKind.Solid,
            MsoFillType.msoFillGradient => FillKind.Gradient,
            MsoFillType.msoFillPatterned => FillKind.Pattern,
            MsoFillType.msoFillPicture => FillKind.Picture,
            MsoFillType.msoFillTextured => FillKind.Texture,
            MsoFillType.msoFillBackground => FillKind.Background,
            _ => FillKind.None,
        };

        /// <summary>
        /// Maps the interop picture color type (1=Automatic, 2=Grayscale,
        /// 3=BlackAndWhite, 4=Washout).
        /// </summary>
        private static PictureColorType MapPictureColor(int v) => v switch
        {
            1 => PictureColorType.Automatic,
            2 => PictureColorType.Grayscale,
            3 => PictureColorType.BlackAndWhite,
            4 => PictureColorType.Washout,
            _ => PictureColorType.Automatic,
        };

        /// <summary>
        /// Unknown values and 0 both map to None, so an unreadable bullet type is treated as no
        /// bullet.
        /// </summary>
        private static BulletKind MapBulletKind(int v) => v switch
        {
            0 => BulletKind.None,
            1 => BulletKind.Character,
            2 => BulletKind.Numbered,
            3 => BulletKind.Picture,
            _ => BulletKind.None,
        };

        #endregion
    }
}
