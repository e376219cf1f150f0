/*
 * Builds a read-only view of a PowerPoint presentation for an explorer pane and acts on it.
 * GetSlideTree walks every slide and its shapes into a SlideTreeNode hierarchy, and SearchContent
 * scans shape text for a literal, case-insensitive query. NavigateToShape jumps to a slide and
 * selects a shape there. Tree nodes and search results both identify shapes by their Name, which
 * is what NavigateToShape matches on, and the methods share no state beyond the presentation
 * passed in. Each enumerated Slide and Shape wrapper is released in a finally block once read. A
 * failure on one slide or shape skips only that item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Stateless: every method takes the presentation as a parameter and keeps nothing between
    /// calls.
    /// </summary>
    public class ExplorerPaneService
    {
        /// <summary>
        /// Returns a root named after the presentation with one child per readable slide, each
        /// holding one child per readable shape; only the root is created with IsExpanded set.
        /// </summary>
        public SlideTreeNode GetSlideTree(Presentation presentation)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            SlideTreeNode root = new SlideTreeNode
            {
                Name = presentation.Name,
                Type = "Presentation",
                IsExpanded = true
            };

            try
            {
                // An exception from enumerating the Slides collection itself reaches the outer
                // catch and is rethrown wrapped, whereas failures inside one slide are swallowed
                // below.
                foreach (Slide slide in presentation.Slides)
                {
                    try
                    {
                        // Defaults to "Slide N" from the 1-based SlideIndex; for example slide 3
                        // with no title is shown as "Slide 3".
                        SlideTreeNode slideNode = new SlideTreeNode
                        {
                            Name = $"Slide {slide.SlideIndex}",
                            Type = "Slide",
                            SlideIndex = slide.SlideIndex
                        };

                        // Get slide title if available
                        if (slide.Shapes?.Title != null)
                        {
                            // A title's text replaces the default name; if reading it throws, the
                            // per-slide catch drops the whole slide rather than adding it
                            // untitled.
                            slideNode.Name = slide.Shapes.Title.TextFrame.TextRange.Text;
                        }

                        // Add shapes
                        if (slide.Shapes != null)
                        {
                            foreach (Shape shape in slide.Shapes)
                            {
                                try
                                {
                                    // ShapeId holds the shape's Name, the value NavigateToShape
                                    // later compares against.
                                    SlideTreeNode shapeNode = new SlideTreeNode
                                    {
                                        Name = shape.Name,
                                        Type = GetShapeType(shape),
                                        ShapeId = shape.Name,
                                        SlideIndex = slide.SlideIndex
                                    };

                                    slideNode.Children.Add(shapeNode);
                                }
                                catch (Exception)
                                {
                                    // Continue with next shape
                                }
                                finally
                                {
                                    // Drops this wrapper's COM reference as soon as the shape has
                                    // been read instead of waiting for garbage collection.
                                    if (shape != null)
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                                }
                            }
                        }

                        // Reached only if nothing above threw, so a partly read slide is never
                        // added.
                        root.Children.Add(slideNode);
                    }
                    catch (Exception)
                    {
                        // Continue with next slide
                    }
                    finally
                    {
                        if (slide != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers see one exception type for the whole walk, with the COM error kept as
                // the inner exception.
                throw new ApplicationException("Error getting slide tree", ex);
            }

            return root;
        }

        /// <summary>
        /// Returns at most one result per shape, for the first match in its text, in slide then
        /// shape order; a null or empty query returns an empty list once the presentation check has
        /// passed.
        /// </summary>
        public List<SearchResult> SearchContent(Presentation presentation, string query)
        {
            List<SearchResult> results = new List<SearchResult>();

            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            if (string.IsNullOrEmpty(query))
                return results;

            try
            {
                // Regex.Escape makes the query literal, so "a.b" matches only the text "a.b" and
                // not "axb"; IgnoreCase makes "ABC" match "abc".
                Regex regex = new Regex(Regex.Escape(query), RegexOptions.IgnoreCase);

                foreach (Slide slide in presentation.Slides)
                {
                    try
                    {
                        int slideIndex = slide.SlideIndex;

                        if (slide.Shapes != null)
                        {
                            foreach (Shape shape in slide.Shapes)
                            {
                                // If reading TextFrame or its text throws for a shape, this catch
                                // skips that shape and the search goes on.
                                try
                                {
                                    // Search in text
                                    if (shape.TextFrame?.TextRange != null)
                                    {
                                        string text = shape.TextFrame.TextRange.Text;
                                        if (regex.IsMatch(text))
                                        {
                                            // Only the first occurrence's position and length are
                                            // kept, even when the text matches several times.
                                            Match match = regex.Match(text);
                                            // MatchIndex is an offset into the full shape text,
                                            // not into TextContext, which may begin with an added
                                            // "...".
                                            SearchResult result = new SearchResult
                                            {
                                                SlideNumber = slideIndex,
                                                ShapeId = shape.Name,
                                                ShapeName = shape.Name,
                                                TextContext = GetTextContext(text, match.Index, 50),
                                                MatchIndex = match.Index,
                                                MatchLength = match.Length
                                            };
                                            results.Add(result);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Continue with next shape
                                }
                                finally
                                {
                                    if (shape != null)
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Continue with next slide
                    }
                    finally
                    {
                        if (slide != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error searching content", ex);
            }

            return results;
        }

        public void NavigateToShape(Presentation presentation, int slideIndex, string shapeId)
        {
            if (presentation == null)
                throw new ArgumentNullException(nameof(presentation));

            // Slide indexes are 1-based; this ArgumentException is thrown before the try, so it
            // reaches callers unwrapped.
            if (slideIndex < 1 || slideIndex > presentation.Slides.Count)
                throw new ArgumentException("Invalid slide index");

            try
            {
                Slide slide = presentation.Slides[slideIndex];

                // Get the document window
                DocumentWindow window = null;
                // A running slide show's window is preferred; otherwise the presentation's first
                // document window is used.
                if (presentation.SlideShowWindow != null)
                {
                    window = (DocumentWindow)presentation.SlideShowWindow;
                }
                else
                {
                    window = presentation.Windows[1];
                }

                // Navigate to slide
                window.View.GotoSlide(slideIndex);

                // Select shape
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // String == is ordinal and case-sensitive, and break stops at the first
                        // hit, so among shapes sharing a name the earliest in the Shapes
                        // collection wins.
                        if (shape.Name == shapeId)
                        {
                            // The shape is looked up again by name through the window's current
                            // selection rather than through the enumerated Shape.
                            window.Selection.SlideRange[1].Shapes[shapeId].Select(Microsoft.Office.Core.MsoTriState.msoTrue);
                            break;
                        }
                    }
                    finally
                    {
                        // Runs for the matched shape too when break leaves the loop.
                        if (shape != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                    }
                }

                if (slide != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(slide);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error navigating to shape", ex);
            }
        }

        /// <summary>
        /// Checks run in this order, so any shape with HasChart true is "Chart" whatever its Type;
        /// unlisted types fall back to the enum name, for example msoGroup gives "msoGroup", and
        /// any COM failure gives "Unknown".
        /// </summary>
        private string GetShapeType(Shape shape)
        {
            try
            {
                if (shape.HasChart == Microsoft.Office.Core.MsoTriState.msoTrue)
                    return "Chart";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture)
                    return "Picture";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox)
                    return "Text Box";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoTable)
                    return "Table";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder)
                    return "Placeholder";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoOLEControlObject)
                    return "OLE Object";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoMedia)
                    return "Media";
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoAutoShape)
                    return "Shape";
                return shape.Type.ToString();
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Takes up to contextLength characters before the match plus a window of
        /// contextLength*2+10 characters from there, marking cut ends with "..."; endIndex is a
        /// length, not an end position. Example: 200-character text, match at 100, contextLength
        /// 50: start 50, length min(150, 110) = 110, so characters 50–159 with "..." on both ends.
        /// </summary>
        private string GetTextContext(string text, int matchIndex, int contextLength)
        {
            int startIndex = Math.Max(0, matchIndex - contextLength);
            // Capping at text.Length - startIndex keeps Substring in bounds: a 30-character text
            // with a match at 5 gives start 0 and length 30, the whole text with no ellipses.
            int endIndex = Math.Min(text.Length - startIndex, contextLength * 2 + 10);
            string context = text.Substring(startIndex, endIndex);
            if (startIndex > 0)
                context = "..." + context;
            if (startIndex + endIndex < text.Length)
                context += "...";
            return context;
        }
    }

    /// <summary>
    /// Serves all three levels; Type holds "Presentation", "Slide" or a GetShapeType label, and
    /// fields that don't apply keep their defaults (the root has SlideIndex 0, and the root and
    /// slides have a null ShapeId).
    /// </summary>
    public class SlideTreeNode
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int SlideIndex { get; set; }
        public string ShapeId { get; set; }
        public bool IsExpanded { get; set; }
        public List<SlideTreeNode> Children { get; set; }

        public SlideTreeNode()
        {
            // Starts empty so GetSlideTree can Add without null checks and shape leaves report no
            // children.
            Children = new List<SlideTreeNode>();
        }
    }

    /// <summary>
    /// SlideNumber is the 1-based SlideIndex, and ShapeId and ShapeName both hold the shape's Name.
    /// </summary>
    public class SearchResult
    {
        public int SlideNumber { get; set; }
        public string ShapeId { get; set; }
        public string ShapeName { get; set; }
        public string TextContext { get; set; }
        public int MatchIndex { get; set; }
        public int MatchLength { get; set; }
    }
}
