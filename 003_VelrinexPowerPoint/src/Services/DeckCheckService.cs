/*
 * Runs per-slide quality checks over a PowerPoint deck and returns findings as DeckCheckResult
 * items. RunFullCheck walks every slide and RunQuickCheck takes one slide; both go through
 * RunSlideCheck, which calls seven category checks in a fixed order and concatenates their lists.
 * Each category check walks the slide's shapes by itself, swallows errors per shape and for the
 * whole pass, and releases each shape wrapper when done. In RunFullCheck a slide whose checks
 * throw is skipped, and a failure while enumerating the slides is rethrown as
 * ApplicationException. The checks only read the deck; double-space findings carry an
 * AutoFixAction that rewrites text when invoked.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Service for deck quality checking
    /// </summary>
    public class DeckCheckService
    {
        /// <summary>
        /// Point sizes accepted by CheckFormatting; a text size is flagged when its whole-point
        /// value is not in this list, e.g. 13 or 15.
        /// </summary>
        private readonly int[] StandardFontSizes = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 44, 54, 72 };

        /// <summary>
        /// Runs comprehensive quality check across entire presentation
        /// </summary>
        public List<DeckCheckResult> RunFullCheck(Presentation presentation)
        {
            var results = new List<DeckCheckResult>();

            // The null check throws ArgumentNullException before any slide is touched, outside the
            // wrapping try.
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            try
            {
                foreach (Slide slide in presentation.Slides)
                {
                    try
                    {
                        // A slide whose checks throw is skipped and adds no findings; the
                        // remaining slides are still checked.
                        var slideResults = RunSlideCheck(slide);
                        results.AddRange(slideResults);
                    }
                    catch (Exception ex)
                    {
                        // Continue on individual slide errors
                    }
                    finally
                    {
                        // Each slide wrapper from the enumeration is released after its checks,
                        // including when they throw.
                        if (slide != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while enumerating the slide collection surface as ApplicationException
                // with the interop error as InnerException.
                throw new ApplicationException("Error running full check", ex);
            }

            // Findings come out grouped by slide in deck order, and within a slide in the category
            // order set by RunSlideCheck.
            return results;
        }

        /// <summary>
        /// Runs quality check on current slide only
        /// </summary>
        public List<DeckCheckResult> RunQuickCheck(Slide slide)
        {
            // There is no null guard here; a null slide yields an empty list through
            // RunSlideCheck, and the slide is not released, so the caller keeps ownership of it.
            return RunSlideCheck(slide);
        }

        // Private check methods

        private List<DeckCheckResult> RunSlideCheck(Slide slide)
        {
            var results = new List<DeckCheckResult>();

            if (slide == null)
                return results;

            // SlideIndex is the 1-based position that tags every finding; it is read outside any
            // try, so a failure here propagates out of RunSlideCheck.
            int slideNumber = slide.SlideIndex;

            // Formatting checks
            results.AddRange(CheckFormatting(slide, slideNumber));

            // Layout checks
            results.AddRange(CheckLayout(slide, slideNumber));

            // Content checks
            results.AddRange(CheckContent(slide, slideNumber));

            // Grammar checks
            results.AddRange(CheckGrammar(slide, slideNumber));

            // Branding checks
            results.AddRange(CheckBranding(slide, slideNumber));

            // Chart checks
            results.AddRange(CheckCharts(slide, slideNumber));

            // Image checks
            results.AddRange(CheckImages(slide, slideNumber));

            // Each category method walks slide.Shapes on its own and releases its shape wrappers,
            // so the shapes are enumerated once per category rather than shared between checks.
            return results;
        }

        private List<DeckCheckResult> CheckFormatting(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // Check for non-standard font sizes
                        if (shape.TextFrame?.TextRange != null)
                        {
                            // Font.Size is cast to int, which truncates: 10.5 becomes 10 and
                            // passes, while 13 is flagged.
                            int fontSize = (int)shape.TextFrame.TextRange.Font.Size;
                            if (!Array.Exists(StandardFontSizes, element => element == fontSize))
                            {
                                // ShapeId and ShapeName are both filled from shape.Name, so every
                                // finding identifies its shape by name.
                                results.Add(new DeckCheckResult(slideNumber, "Formatting", CheckSeverity.Low,
                                    "NonStandardFontSize",
                                    $"Shape '{shape.Name}' uses non-standard font size: {fontSize}pt")
                                {
                                    ShapeId = shape.Name,
                                    ShapeName = shape.Name,
                                    SuggestedFix = "Change font size to one of the standard sizes"
                                });
                            }
                        }

                        // Check for text overflow
                        if (shape.TextFrame?.TextRange != null)
                        {
                            string text = shape.TextFrame.TextRange.Text;
                            // Words are counted by splitting on spaces, tabs and line breaks and
                            // dropping empty pieces; text made only of such characters counts 0.
                            int wordCount = string.IsNullOrEmpty(text) ? 0 : text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;

                            // No shape size or text metrics are consulted: any shape with at least
                            // one word, e.g. "Hi" with a count of 1, gets a TextOverflow finding.
                            if (text.Length > 0 && wordCount > 0)
                            {
                                // Basic heuristic for potential overflow
                                results.Add(new DeckCheckResult(slideNumber, "Formatting", CheckSeverity.Medium,
                                    "TextOverflow",
                                    $"Shape '{shape.Name}' may have text overflow")
                                {
                                    ShapeId = shape.Name,
                                    ShapeName = shape.Name,
                                    SuggestedFix = "Reduce text or increase shape size"
                                });
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }

        private List<DeckCheckResult> CheckLayout(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                // Slide dimensions in points
                float slideWidth = slide.Master.Width;
                // The master's width and height are used as the slide size in points.
                float slideHeight = slide.Master.Height;

                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // Check if shape is off-slide
                        if (shape.Left + shape.Width > slideWidth)
                        {
                            // Only the right and bottom edges are tested; on a 960-point-wide
                            // slide, Left 900 plus Width 100 gives 1000 and is flagged, while a
                            // negative Left is not tested.
                            results.Add(new DeckCheckResult(slideNumber, "Layout", CheckSeverity.Medium,
                                "ShapeOffSlide",
                                $"Shape '{shape.Name}' extends beyond right edge of slide")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Resize or reposition shape to fit on slide"
                            });
                        }

                        // A shape past both edges produces two separate ShapeOffSlide findings
                        // with the same code.
                        if (shape.Top + shape.Height > slideHeight)
                        {
                            results.Add(new DeckCheckResult(slideNumber, "Layout", CheckSeverity.Medium,
                                "ShapeOffSlide",
                                $"Shape '{shape.Name}' extends beyond bottom edge of slide")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Resize or reposition shape to fit on slide"
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }

        private List<DeckCheckResult> CheckContent(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // Shapes without a text frame or text range are skipped by the content
                        // checks.
                        if (shape.TextFrame?.TextRange == null)
                            continue;

                        string text = shape.TextFrame.TextRange.Text;

                        // Null, empty or whitespace-only text is reported as empty, and the
                        // continue skips the placeholder test for that shape.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            results.Add(new DeckCheckResult(slideNumber, "Content", CheckSeverity.Low,
                                "EmptyTextBox",
                                $"Shape '{shape.Name}' is empty")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Delete empty shape or add content"
                            });
                            continue;
                        }

                        // Check for placeholders
                        if (Regex.IsMatch(text, @"\[INSERT\]|\[TBD\]|Lorem ipsum",
                            RegexOptions.IgnoreCase))
                        {
                            // The pattern matches the literal markers [INSERT] and [TBD] or the
                            // phrase Lorem ipsum anywhere in the text, ignoring case, so "[tbd]"
                            // counts; these findings get High severity.
                            results.Add(new DeckCheckResult(slideNumber, "Content", CheckSeverity.High,
                                "PlaceholderText",
                                $"Shape '{shape.Name}' contains placeholder text")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Replace placeholder with actual content"
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }

        private List<DeckCheckResult> CheckGrammar(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        if (shape.TextFrame?.TextRange == null)
                            continue;

                        string text = shape.TextFrame.TextRange.Text;

                        // Check for double spaces
                        if (text.Contains("  "))
                        {
                            // The AutoFixAction captures this shape and does a single Replace pass
                            // when invoked, so a run of three spaces becomes two rather than one.
                            results.Add(new DeckCheckResult(slideNumber, "Grammar", CheckSeverity.Low,
                                "DoubleSpace",
                                $"Shape '{shape.Name}' contains double spaces")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Replace double spaces with single space",
                                AutoFixAction = (obj) =>
                                {
                                    if (shape.TextFrame?.TextRange != null)
                                    {
                                        shape.TextFrame.TextRange.Text =
                                            shape.TextFrame.TextRange.Text.Replace("  ", " ");
                                    }
                                }
                            });
                        }

                        // Check for repeated words
                        var words = text.Split(' ');
                        // Tokens come from splitting on single spaces only and adjacent ones are
                        // compared ignoring case; "The the" is flagged, "the  the" splits into
                        // "the", "" and "the" so no pair matches, and "end. end" differs by the
                        // full stop.
                        for (int i = 0; i < words.Length - 1; i++)
                        {
                            // The empty check keeps two empty tokens, as from a run of three
                            // spaces, from counting as a repeat; each matching pair gives its own
                            // finding, so "go go go" reports two.
                            if (words[i].Equals(words[i + 1], StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrEmpty(words[i]))
                            {
                                results.Add(new DeckCheckResult(slideNumber, "Grammar", CheckSeverity.Medium,
                                    "RepeatedWord",
                                    $"Shape '{shape.Name}' contains repeated word: '{words[i]}'")
                                {
                                    ShapeId = shape.Name,
                                    ShapeName = shape.Name,
                                    SuggestedFix = $"Remove duplicate '{words[i]}'"
                                });
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }

        private List<DeckCheckResult> CheckBranding(Slide slide, int slideNumber)
        {
            // No branding rules are applied; this always returns an empty list.
            var results = new List<DeckCheckResult>();
            return results;
        }

        private List<DeckCheckResult> CheckCharts(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // HasChart is a tri-state value, so only an explicit msoTrue counts; every
                        // other shape is skipped.
                        if (shape.HasChart != Microsoft.Office.Core.MsoTriState.msoTrue)
                            continue;

                        Chart chart = shape.Chart;

                        // Check for chart title
                        if (string.IsNullOrEmpty(chart.ChartTitle.Text))
                        {
                            // A null or empty title text produces a Medium MissingChartTitle
                            // finding.
                            results.Add(new DeckCheckResult(slideNumber, "Charts", CheckSeverity.Medium,
                                "MissingChartTitle",
                                $"Chart '{shape.Name}' is missing a title")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Add a descriptive title to the chart"
                            });
                        }

                        // On the normal path the chart wrapper is released here, before the shape
                        // wrapper is released in finally.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(chart);
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }

        private List<DeckCheckResult> CheckImages(Slide slide, int slideNumber)
        {
            var results = new List<DeckCheckResult>();

            try
            {
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // Only shapes of picture type are checked; other shape types skip the alt
                        // text test.
                        if (shape.Type != Microsoft.Office.Core.MsoShapeType.msoPicture)
                            continue;

                        // Check for alt text
                        if (string.IsNullOrEmpty(shape.AlternativeText))
                        {
                            // Null or empty AlternativeText gives a Low MissingAltText finding;
                            // whitespace-only text passes.
                            results.Add(new DeckCheckResult(slideNumber, "Images", CheckSeverity.Low,
                                "MissingAltText",
                                $"Image '{shape.Name}' is missing alt text")
                            {
                                ShapeId = shape.Name,
                                ShapeName = shape.Name,
                                SuggestedFix = "Add descriptive alt text to the image"
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Continue on individual shape errors
                    }
                    finally
                    {
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }
            }
            catch (Exception ex)
            {
                // Continue on errors
            }

            return results;
        }
    }
}
