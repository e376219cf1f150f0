using System;
using Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.Services
{
    /// <summary>
    /// Service for shape alignment, distribution, and utility functions
    /// </summary>
    public class ShapeToolsService
    {
        #region Format Painter State

        /// <summary>
        /// Nullable so that each Apply method can skip a property the source shape could not
        /// supply. Margins and line spacing stay null until a shape with a text frame, or with
        /// text, has been stored.
        /// </summary>
        private float? _copiedWidth;
        private float? _copiedHeight;
        private float? _copiedLeft;
        private float? _copiedTop;
        private float? _copiedRotation;
        private float? _copiedMarginLeft;
        private float? _copiedMarginRight;
        private float? _copiedMarginTop;
        private float? _copiedMarginBottom;
        private float? _copiedLineSpacing;
        /// <summary>
        /// Set only after size, position and rotation have all been read, so a failed store before
        /// that point leaves this false and every Apply method stays a no-op.
        /// </summary>
        private bool _hasStoredProperties;

        #endregion

        #region Slide Size Methods

        /// <summary>
        /// Gets the current slide dimensions in points
        /// </summary>
        private void GetSlideDimensions(out float slideWidth, out float slideHeight)
        {
            // Default to 960 x 540 points (16:9)
            slideWidth = 960f;
            // These values are used whenever there is no active presentation or the page setup
            // cannot be read. Single-shape alignment and centering then use a 960 x 540 point
            // slide.
            slideHeight = 540f;

            try
            {
                // Any COM failure here is swallowed so that alignment still works against the
                // default size instead of throwing.
                var application = Globals.ThisAddIn.Application;
                if (application?.ActivePresentation != null)
                {
                    slideWidth = application.ActivePresentation.PageSetup.SlideWidth;
                    slideHeight = application.ActivePresentation.PageSetup.SlideHeight;
                }
            }
            catch
            {
                // Use defaults if we can't get actual slide size
            }
        }

        #endregion

        #region Alignment Methods

        /// <summary>
        /// Aligns multiple shapes to the left
        /// </summary>
        public void AlignLeft(ShapeRange shapeRange)
        {
            // ShapeRange is 1-based, so index 1 is the first selected shape and the loops run to
            // Count inclusive.
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                // A lone shape has nothing to align to, so it goes to the slide's left edge. Left
                // 0 is the slide edge, so no slide size is needed.
                if (shapeRange.Count == 1)
                {
                    shapeRange[1].Left = 0;
                }
                else
                {
                    // Use the first selected shape's left edge
                    float leftEdge = shapeRange[1].Left;
                    // The first shape is the anchor and is never moved, so the loop starts at 2.
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        shapeRange[i].Left = leftEdge;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any COM error is wrapped so callers catch one exception type. Shapes moved
                // before the failure stay moved.
                throw new ApplicationException($"Error aligning shapes left", ex);
            }
        }

        /// <summary>
        /// Aligns multiple shapes to the right
        /// </summary>
        public void AlignRight(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                if (shapeRange.Count == 1)
                {
                    GetSlideDimensions(out float slideWidth, out _);
                    // Slide width 960, shape width 200 gives Left = 760, so the right edge touches
                    // the slide edge.
                    shapeRange[1].Left = slideWidth - shapeRange[1].Width;
                }
                else
                {
                    // Use the first selected shape's right edge
                    float rightEdge = shapeRange[1].Left + shapeRange[1].Width;
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        // Each shape's own width is subtracted so right edges line up even when
                        // widths differ. Right edge 500 and width 120 give Left = 380.
                        shapeRange[i].Left = rightEdge - shapeRange[i].Width;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error aligning shapes right", ex);
            }
        }

        /// <summary>
        /// Aligns multiple shapes to the horizontal center
        /// </summary>
        public void AlignCenterH(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                if (shapeRange.Count == 1)
                {
                    GetSlideDimensions(out float slideWidth, out _);
                    // Slide width 960, shape width 200 gives Left = 380, so the shape's center
                    // sits at 480.
                    shapeRange[1].Left = (slideWidth - shapeRange[1].Width) / 2;
                }
                else
                {
                    // Use the first selected shape's horizontal center
                    float centerX = shapeRange[1].Left + (shapeRange[1].Width / 2);
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        // Center 300 and width 100 give Left = 250.
                        shapeRange[i].Left = centerX - (shapeRange[i].Width / 2);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error aligning shapes horizontally", ex);
            }
        }

        /// <summary>
        /// Aligns multiple shapes to the top
        /// </summary>
        public void AlignTop(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                if (shapeRange.Count == 1)
                {
                    // The top of the slide is 0, so no slide height is needed here.
                    shapeRange[1].Top = 0;
                }
                else
                {
                    // Use the first selected shape's top edge
                    float topEdge = shapeRange[1].Top;
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        shapeRange[i].Top = topEdge;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error aligning shapes top", ex);
            }
        }

        /// <summary>
        /// Aligns multiple shapes to the bottom
        /// </summary>
        public void AlignBottom(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                if (shapeRange.Count == 1)
                {
                    GetSlideDimensions(out _, out float slideHeight);
                    // Slide height 540, shape height 100 gives Top = 440.
                    shapeRange[1].Top = slideHeight - shapeRange[1].Height;
                }
                else
                {
                    // Use the first selected shape's bottom edge
                    float bottomEdge = shapeRange[1].Top + shapeRange[1].Height;
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        // Bottom edge 400 and height 60 give Top = 340.
                        shapeRange[i].Top = bottomEdge - shapeRange[i].Height;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error aligning shapes bottom", ex);
            }
        }

        /// <summary>
        /// Aligns multiple shapes to the vertical center
        /// </summary>
        public void AlignCenterV(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                if (shapeRange.Count == 1)
                {
                    GetSlideDimensions(out _, out float slideHeight);
                    // Slide height 540, shape height 100 gives Top = 220.
                    shapeRange[1].Top = (slideHeight - shapeRange[1].Height) / 2;
                }
                else
                {
                    // Use the first selected shape's vertical middle
                    float middleY = shapeRange[1].Top + (shapeRange[1].Height / 2);
                    for (int i = 2; i <= shapeRange.Count; i++)
                    {
                        // Middle 270 and height 40 give Top = 250.
                        shapeRange[i].Top = middleY - (shapeRange[i].Height / 2);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error aligning shapes vertically", ex);
            }
        }

        /// <summary>
        /// Centers multiple shapes as a group on the current slide (centering the bounding box)
        /// </summary>
        public void CenterOnSlide(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                // Calculate group bounding box
                float groupLeft = float.MaxValue;
                // The extremes start at the opposite limits so the first shape always replaces
                // them. The range is known to be non-empty here.
                float groupRight = float.MinValue;
                float groupTop = float.MaxValue;
                float groupBottom = float.MinValue;

                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    groupLeft = Math.Min(groupLeft, shapeRange[i].Left);
                    // Right and bottom edges come from Left + Width and Top + Height, not from
                    // Left and Top, so differently sized shapes widen the box correctly.
                    groupRight = Math.Max(groupRight, shapeRange[i].Left + shapeRange[i].Width);
                    groupTop = Math.Min(groupTop, shapeRange[i].Top);
                    groupBottom = Math.Max(groupBottom, shapeRange[i].Top + shapeRange[i].Height);
                }

                float groupWidth = groupRight - groupLeft;
                float groupHeight = groupBottom - groupTop;

                // Get actual slide dimensions
                GetSlideDimensions(out float slideWidth, out float slideHeight);

                // Calculate where group should start to be centered
                float newGroupLeft = (slideWidth / 2) - (groupWidth / 2);
                float newGroupTop = (slideHeight / 2) - (groupHeight / 2);

                // Calculate offset to move group to new position
                float offsetX = newGroupLeft - groupLeft;
                float offsetY = newGroupTop - groupTop;

                // Move all shapes by the offset
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    shapeRange[i].Left += offsetX;
                    shapeRange[i].Top += offsetY;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error centering shapes on slide", ex);
            }
        }

        #endregion

        #region Distribution Methods

        /// <summary>
        /// Distributes shapes horizontally with equal spacing
        /// </summary>
        public void DistributeHorizontal(ShapeRange shapeRange)
        {
            // With fewer than three shapes there is no inner shape to move, so the method does
            // nothing.
            if (shapeRange == null || shapeRange.Count < 3)
                return;

            try
            {
                // Convert to array and sort by left position
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // The comparison reads Left through COM on every compare. It runs before any shape
                // is moved, so the sort sees the original positions.
                System.Array.Sort(shapes, (a, b) => a.Left.CompareTo(b.Left));

                // Calculate spacing
                float leftmost = shapes[0].Left;
                // The outer bound is the right edge of the shape with the greatest Left, not the
                // greatest right edge among all shapes.
                float rightmost = shapes[shapes.Length - 1].Left + shapes[shapes.Length - 1].Width;
                float totalWidth = 0;

                foreach (var shape in shapes)
                {
                    totalWidth += shape.Width;
                }

                // Shapes at Left 0 (width 100), 200 (width 50) and 400 (width 100) span 0 to 500
                // and total 250 wide. The free space is 250, giving a gap of 125 and new Lefts of
                // 0, 225 and 400. Overlapping shapes can make the gap negative.
                float totalGap = (rightmost - leftmost) - totalWidth;
                float gapSize = totalGap / (shapes.Length - 1);

                // Position shapes
                float currentLeft = leftmost;
                foreach (var shape in shapes)
                {
                    // The first shape keeps its Left, and the last shape ends where it began
                    // because the gaps add up to totalGap.
                    shape.Left = currentLeft;
                    currentLeft += shape.Width + gapSize;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error distributing shapes horizontally", ex);
            }
        }

        /// <summary>
        /// Distributes shapes vertically with equal spacing
        /// </summary>
        public void DistributeVertical(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count < 3)
                return;

            try
            {
                // Convert to array and sort by top position
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // Same scheme as the horizontal version, but on Top and Height.
                System.Array.Sort(shapes, (a, b) => a.Top.CompareTo(b.Top));

                // Calculate spacing
                float topmost = shapes[0].Top;
                float bottommost = shapes[shapes.Length - 1].Top + shapes[shapes.Length - 1].Height;
                float totalHeight = 0;

                foreach (var shape in shapes)
                {
                    totalHeight += shape.Height;
                }

                // Shapes at Top 0 (height 50), 100 (height 50) and 300 (height 100) span 0 to 400
                // with 200 free, giving a gap of 100 and Tops of 0, 150 and 300.
                float totalGap = (bottommost - topmost) - totalHeight;
                float gapSize = totalGap / (shapes.Length - 1);

                // Position shapes
                float currentTop = topmost;
                foreach (var shape in shapes)
                {
                    shape.Top = currentTop;
                    currentTop += shape.Height + gapSize;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error distributing shapes vertically", ex);
            }
        }

        /// <summary>
        /// Applies a specific gap between shapes horizontally (equivalent to StackLeft for backward compatibility)
        /// </summary>
        public void DistributeHorizontalWithGap(ShapeRange shapeRange, float gapInches)
        {
            // Two shapes are enough here because a fixed gap does not depend on an inner shape.
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            // The gap is passed on in inches, and StackLeft converts it to points.
            StackLeft(shapeRange, gapInches);
        }

        /// <summary>
        /// Applies a specific gap between shapes vertically (equivalent to StackDown for backward compatibility)
        /// </summary>
        public void DistributeVerticalWithGap(ShapeRange shapeRange, float gapInches)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            StackDown(shapeRange, gapInches);
        }

        #endregion

        #region Stack Methods

        /// <summary>
        /// Stacks selected shapes left-to-right based on their leftmost x positions with specified gap
        /// </summary>
        public void StackLeft(ShapeRange shapeRange, float gapInches)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            try
            {
                // Convert gap from inches to points (72 points per inch)
                float gapPoints = gapInches * 72;

                // Convert to array and sort by left position
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // Sort by left position (leftmost first)
                System.Array.Sort(shapes, (a, b) => a.Left.CompareTo(b.Left));

                // Position shapes starting from the leftmost shape
                float currentLeft = shapes[0].Left;
                for (int i = 1; i < shapes.Length; i++)
                {
                    // The width of the previous shape is added before placing the next one. Left
                    // 100 with width 50 and an 18-point gap puts the next shape at 168.
                    currentLeft += shapes[i - 1].Width + gapPoints;
                    shapes[i].Left = currentLeft;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error stacking shapes left", ex);
            }
        }

        /// <summary>
        /// Stacks selected shapes right-to-left based on their rightmost x positions with specified gap
        /// </summary>
        public void StackRight(ShapeRange shapeRange, float gapInches)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            try
            {
                // Convert gap from inches to points (72 points per inch)
                float gapPoints = gapInches * 72;

                // Convert to array and sort by right position (rightmost first)
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // Sort by right position (rightmost first)
                System.Array.Sort(shapes, (a, b) => (b.Left + b.Width).CompareTo(a.Left + a.Width));

                // Position shapes starting from the rightmost shape, going left
                float currentRight = shapes[0].Left + shapes[0].Width;
                for (int i = 1; i < shapes.Length; i++)
                {
                    // Each shape's right edge lands one gap to the left of the previous shape's
                    // left edge. Anchor right 500, gap 18 and width 100 give Left = 382.
                    currentRight -= (gapPoints + shapes[i].Width);
                    shapes[i].Left = currentRight;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error stacking shapes right", ex);
            }
        }

        /// <summary>
        /// Stacks selected shapes up-to-down based on their topmost y positions with specified gap
        /// </summary>
        public void StackUp(ShapeRange shapeRange, float gapInches)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            try
            {
                // Convert gap from inches to points (72 points per inch)
                float gapPoints = gapInches * 72;

                // Convert to array and sort by top position
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // Sort by top position (topmost first)
                System.Array.Sort(shapes, (a, b) => a.Top.CompareTo(b.Top));

                // Position shapes starting from the topmost shape
                float currentTop = shapes[0].Top;
                for (int i = 1; i < shapes.Length; i++)
                {
                    currentTop += shapes[i - 1].Height + gapPoints;
                    shapes[i].Top = currentTop;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error stacking shapes up", ex);
            }
        }

        /// <summary>
        /// Stacks selected shapes top-to-bottom based on their topmost y positions with specified gap
        /// </summary>
        public void StackDown(ShapeRange shapeRange, float gapInches)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            try
            {
                // Convert gap from inches to points (72 points per inch)
                float gapPoints = gapInches * 72;

                // Convert to array and sort by top position
                Shape[] shapes = new Shape[shapeRange.Count];
                for (int i = 0; i < shapeRange.Count; i++)
                {
                    shapes[i] = shapeRange[i + 1];
                }

                // Sort by top position (topmost first)
                System.Array.Sort(shapes, (a, b) => a.Top.CompareTo(b.Top));

                // Position shapes starting from the topmost shape, going down
                float currentTop = shapes[0].Top;
                for (int i = 1; i < shapes.Length; i++)
                {
                    // Top 100 with height 40 and an 18-point gap puts the next shape at 158.
                    currentTop += shapes[i - 1].Height + gapPoints;
                    shapes[i].Top = currentTop;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error stacking shapes down", ex);
            }
        }

        /// <summary>
        /// Stacks selected shapes horizontally (alias for StackLeft for backward compatibility)
        /// </summary>
        public void StackHorizontal(ShapeRange shapeRange, float gapInches)
        {
            // Kept as a separate name. It behaves exactly like StackLeft, including the 2-shape
            // minimum.
            StackLeft(shapeRange, gapInches);
        }

        /// <summary>
        /// Stacks selected shapes vertically (alias for StackDown for backward compatibility)
        /// </summary>
        public void StackVertical(ShapeRange shapeRange, float gapInches)
        {
            StackDown(shapeRange, gapInches);
        }

        #endregion

        #region Swap Methods

        /// <summary>
        /// Swaps the top-left corner positions of two shapes (moves shape1 to shape2 position, shape2 to shape1 position)
        /// </summary>
        /// <param name="shape1">First shape</param>
        /// <param name="shape2">Second shape</param>
        public void SwapTopLeft(Shape shape1, Shape shape2)
        {
            if (shape1 == null || shape2 == null)
                return;

            try
            {
                // Store original top-left positions
                float shape1Left = shape1.Left;
                float shape1Top = shape1.Top;

                // Swap positions
                shape1.Left = shape2.Left;
                shape1.Top = shape2.Top;
                shape2.Left = shape1Left;
                shape2.Top = shape1Top;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error swapping positions (top-left)", ex);
            }
        }

        /// <summary>
        /// Swaps the top-right corner positions of two shapes
        /// </summary>
        /// <param name="shape1">First shape</param>
        /// <param name="shape2">Second shape</param>
        public void SwapTopRight(Shape shape1, Shape shape2)
        {
            if (shape1 == null || shape2 == null)
                return;

            try
            {
                // Calculate top-right positions
                float shape1Right = shape1.Left + shape1.Width;
                float shape2Right = shape2.Left + shape2.Width;
                float shape1Top = shape1.Top;
                float shape2Top = shape2.Top;

                // Swap top-right corners
                shape1.Left = shape2Right - shape1.Width;
                shape1.Top = shape2Top;
                shape2.Left = shape1Right - shape2.Width;
                shape2.Top = shape1Top;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error swapping positions (top-right)", ex);
            }
        }

        /// <summary>
        /// Swaps the bottom-left corner positions of two shapes
        /// </summary>
        /// <param name="shape1">First shape</param>
        /// <param name="shape2">Second shape</param>
        public void SwapBottomLeft(Shape shape1, Shape shape2)
        {
            if (shape1 == null || shape2 == null)
                return;

            try
            {
                // Calculate bottom-left positions
                float shape1Left = shape1.Left;
                float shape2Left = shape2.Left;
                float shape1Bottom = shape1.Top + shape1.Height;
                float shape2Bottom = shape2.Top + shape2.Height;

                // Swap bottom-left corners
                shape1.Left = shape2Left;
                // The bottom edge is kept by subtracting the shape's own height, so shapes of
                // different heights trade bottom edges.
                shape1.Top = shape2Bottom - shape1.Height;
                shape2.Left = shape1Left;
                shape2.Top = shape1Bottom - shape2.Height;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error swapping positions (bottom-left)", ex);
            }
        }

        /// <summary>
        /// Swaps the bottom-right corner positions of two shapes
        /// </summary>
        /// <param name="shape1">First shape</param>
        /// <param name="shape2">Second shape</param>
        public void SwapBottomRight(Shape shape1, Shape shape2)
        {
            if (shape1 == null || shape2 == null)
                return;

            try
            {
                // Calculate bottom-right positions
                float shape1Right = shape1.Left + shape1.Width;
                float shape2Right = shape2.Left + shape2.Width;
                float shape1Bottom = shape1.Top + shape1.Height;
                float shape2Bottom = shape2.Top + shape2.Height;

                // Swap bottom-right corners
                shape1.Left = shape2Right - shape1.Width;
                shape1.Top = shape2Bottom - shape1.Height;
                shape2.Left = shape1Right - shape2.Width;
                shape2.Top = shape1Bottom - shape2.Height;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error swapping positions (bottom-right)", ex);
            }
        }

        /// <summary>
        /// Swaps two shapes by their centers - shape1 moves to shape2's center, shape2 moves to shape1's center
        /// </summary>
        public void SwapCenter(Shape shape1, Shape shape2)
        {
            if (shape1 == null || shape2 == null)
                return;

            try
            {
                // Store original center positions
                float shape1CenterX = shape1.Left + (shape1.Width / 2);
                float shape1CenterY = shape1.Top + (shape1.Height / 2);
                float shape2CenterX = shape2.Left + (shape2.Width / 2);
                float shape2CenterY = shape2.Top + (shape2.Height / 2);

                // Swap positions by setting each shape's center to the other's original center
                shape1.Left = shape2CenterX - (shape1.Width / 2);
                shape1.Top = shape2CenterY - (shape1.Height / 2);
                shape2.Left = shape1CenterX - (shape2.Width / 2);
                shape2.Top = shape1CenterY - (shape2.Height / 2);
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error swapping positions (center)", ex);
            }
        }

        /// <summary>
        /// Swaps the positions of two shapes (alias for SwapTopLeft for backward compatibility)
        /// </summary>
        public void SwapPositions(Shape shape1, Shape shape2)
        {
            // Kept as a separate name. It swaps top-left corners, so shapes of different sizes do
            // not trade centers.
            SwapTopLeft(shape1, shape2);
        }

        #endregion

        #region Format Painter Methods

        /// <summary>
        /// Stores the properties of the selected shape for later pasting
        /// </summary>
        public void StoreProperties(Shape sourceShape)
        {
            if (sourceShape == null)
                return;

            try
            {
                // Store shape size
                _copiedWidth = sourceShape.Width;
                _copiedHeight = sourceShape.Height;

                // Store shape position
                _copiedLeft = sourceShape.Left;
                _copiedTop = sourceShape.Top;

                // Store shape rotation
                _copiedRotation = sourceShape.Rotation;

                // Store text frame margins if available
                try
                {
                    if (sourceShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        var textFrame = sourceShape.TextFrame;
                        _copiedMarginLeft = textFrame.MarginLeft;
                        _copiedMarginRight = textFrame.MarginRight;
                        _copiedMarginTop = textFrame.MarginTop;
                        _copiedMarginBottom = textFrame.MarginBottom;
                    }
                }
                catch { /* Shape may not support text frame */ }

                // Store line spacing if available
                try
                {
                    // Line spacing is read only when the frame holds text. An empty frame leaves
                    // the earlier value in place.
                    if (sourceShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                        sourceShape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        var paraFormat = sourceShape.TextFrame.TextRange.ParagraphFormat;
                        // SpaceWithin comes from the whole text range, so it reflects that range's
                        // paragraph format rather than one chosen paragraph.
                        _copiedLineSpacing = paraFormat.SpaceWithin;
                    }
                }
                catch { /* Shape may not support line spacing */ }

                _hasStoredProperties = true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error storing shape properties", ex);
            }
        }

        /// <summary>
        /// Whether stored properties are available for pasting
        /// </summary>
        public bool HasStoredProperties => _hasStoredProperties;

        /// <summary>
        /// Applies stored size properties to selected shapes
        /// </summary>
        public void ApplySize(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || shapeRange == null)
                return;

            // Width and height each check their own stored value, so one can apply even if the
            // other is missing.
            ApplyWidth(shapeRange);
            ApplyHeight(shapeRange);
        }

        /// <summary>
        /// Applies stored height to selected shapes
        /// </summary>
        public void ApplyHeight(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedHeight.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                // Every shape in the range is resized, including the first one.
                shapeRange[i].Height = _copiedHeight.Value;
            }
        }

        /// <summary>
        /// Applies stored width to selected shapes
        /// </summary>
        public void ApplyWidth(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedWidth.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Width = _copiedWidth.Value;
            }
        }

        /// <summary>
        /// Applies stored position to selected shapes
        /// </summary>
        public void ApplyPosition(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || shapeRange == null)
                return;

            ApplyLeft(shapeRange);
            ApplyTop(shapeRange);
        }

        /// <summary>
        /// Applies stored top position to selected shapes
        /// </summary>
        public void ApplyTop(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedTop.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Top = _copiedTop.Value;
            }
        }

        /// <summary>
        /// Applies stored left position to selected shapes
        /// </summary>
        public void ApplyLeft(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedLeft.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Left = _copiedLeft.Value;
            }
        }

        /// <summary>
        /// Applies stored vertical midpoint to selected shapes
        /// </summary>
        public void ApplyVMidpoint(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedTop.HasValue || !_copiedHeight.HasValue || shapeRange == null)
                return;

            // The stored source shape's midpoint is the target. Top 100 with height 80 gives 140,
            // so a 40-high shape gets Top = 120.
            float targetVMidpoint = _copiedTop.Value + (_copiedHeight.Value / 2);
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Top = targetVMidpoint - (shapeRange[i].Height / 2);
            }
        }

        /// <summary>
        /// Applies stored horizontal midpoint to selected shapes
        /// </summary>
        public void ApplyHMidpoint(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedLeft.HasValue || !_copiedWidth.HasValue || shapeRange == null)
                return;

            // Left 100 with width 200 gives a midpoint of 200, so a 50-wide shape gets Left = 175.
            float targetHMidpoint = _copiedLeft.Value + (_copiedWidth.Value / 2);
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Left = targetHMidpoint - (shapeRange[i].Width / 2);
            }
        }

        /// <summary>
        /// Applies stored rotation to selected shapes
        /// </summary>
        public void ApplyRotation(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedRotation.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                // The stored rotation is applied as an absolute angle, not added to the current
                // one.
                shapeRange[i].Rotation = _copiedRotation.Value;
            }
        }

        /// <summary>
        /// Applies stored text margins to selected shapes
        /// </summary>
        public void ApplyMargins(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || shapeRange == null)
                return;

            // Each shape has its own try, so one shape without margins does not stop the rest. A
            // failure inside the try skips only the margins left for that shape.
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                try
                {
                    if (shapeRange[i].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        var textFrame = shapeRange[i].TextFrame;
                        // Only margins that were actually stored are written, and the others keep
                        // their current values.
                        if (_copiedMarginLeft.HasValue)
                            textFrame.MarginLeft = _copiedMarginLeft.Value;
                        if (_copiedMarginRight.HasValue)
                            textFrame.MarginRight = _copiedMarginRight.Value;
                        if (_copiedMarginTop.HasValue)
                            textFrame.MarginTop = _copiedMarginTop.Value;
                        if (_copiedMarginBottom.HasValue)
                            textFrame.MarginBottom = _copiedMarginBottom.Value;
                    }
                }
                catch { /* Shape may not support text frame margins */ }
            }
        }

        /// <summary>
        /// Applies stored line spacing to selected shapes
        /// </summary>
        public void ApplyLineSpacing(ShapeRange shapeRange)
        {
            if (!_hasStoredProperties || !_copiedLineSpacing.HasValue || shapeRange == null)
                return;

            for (int i = 1; i <= shapeRange.Count; i++)
            {
                try
                {
                    // Shapes whose frame holds no text are skipped, matching the condition used
                    // when the spacing was stored.
                    if (shapeRange[i].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                        shapeRange[i].TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        shapeRange[i].TextFrame.TextRange.ParagraphFormat.SpaceWithin = _copiedLineSpacing.Value;
                    }
                }
                catch { /* Shape may not support line spacing */ }
            }
        }

        /// <summary>
        /// Match width of all selected shapes to the first selected shape
        /// </summary>
        public void MatchWidth(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            // The first selected shape is the reference and is never resized. Fewer than two
            // shapes does nothing.
            float targetWidth = shapeRange[1].Width;
            for (int i = 2; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Width = targetWidth;
            }
        }

        /// <summary>
        /// Match height of all selected shapes to the first selected shape
        /// </summary>
        public void MatchHeight(ShapeRange shapeRange)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            float targetHeight = shapeRange[1].Height;
            for (int i = 2; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Height = targetHeight;
            }
        }

        /// <summary>
        /// Match both width and height of all selected shapes to the first selected shape
        /// </summary>
        public void MatchBoth(ShapeRange shapeRange)
        {
            // Each call checks the count on its own, so a single-shape range stays untouched.
            MatchWidth(shapeRange);
            MatchHeight(shapeRange);
        }

        #endregion

        #region Nudge Methods

        /// <summary>
        /// Nudge selected shapes up by specified amount in inches
        /// </summary>
        public void NudgeUp(ShapeRange shapeRange, float amountInches)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            // 0.1 inch is 7.2 points. A negative amount moves the shapes the opposite way.
            float amountPoints = amountInches * 72; // Convert inches to points
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Top -= amountPoints;
            }
        }

        /// <summary>
        /// Nudge selected shapes down by specified amount in inches
        /// </summary>
        public void NudgeDown(ShapeRange shapeRange, float amountInches)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            float amountPoints = amountInches * 72; // Convert inches to points
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Top += amountPoints;
            }
        }

        /// <summary>
        /// Nudge selected shapes left by specified amount in inches
        /// </summary>
        public void NudgeLeft(ShapeRange shapeRange, float amountInches)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            float amountPoints = amountInches * 72; // Convert inches to points
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Left -= amountPoints;
            }
        }

        /// <summary>
        /// Nudge selected shapes right by specified amount in inches
        /// </summary>
        public void NudgeRight(ShapeRange shapeRange, float amountInches)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            float amountPoints = amountInches * 72; // Convert inches to points
            for (int i = 1; i <= shapeRange.Count; i++)
            {
                shapeRange[i].Left += amountPoints;
            }
        }

        #endregion

        #region Distribute with Gap Version

        /// <summary>
        /// Distributes shapes with specified gap between them
        /// </summary>
        public void DistributeWithGap(ShapeRange shapeRange, float gapInches, string direction)
        {
            if (shapeRange == null || shapeRange.Count < 2)
                return;

            // Only "horizontal" and "vertical" are recognised, in any case. A null or any other
            // string does nothing.
            if (direction?.ToLower() == "horizontal")
            {
                StackLeft(shapeRange, gapInches);
            }
            else if (direction?.ToLower() == "vertical")
            {
                StackDown(shapeRange, gapInches);
            }
        }

        #endregion

        /// <summary>
        /// Runs the action on every shape that is not a group, descending through nested groups.
        /// The group shape itself is never passed to the action.
        /// </summary>
        private static void ForEachShapeDeep(Shape shape, Action<Shape> action)
        {
            if (shape == null)
                return;

            try
            {
                // If reading Type or GroupItems throws, the shape falls through and is treated as
                // a single shape.
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (object groupItemObj in shape.GroupItems)
                    {
                        ForEachShapeDeep((Shape)groupItemObj, action);
                    }
                    // This return keeps the action off the group container once its members have
                    // been handled.
                    return;
                }
            }
            catch { /* Not all shapes support group expansion */ }

            // Failures from the action are swallowed per shape, so one unsupported shape does not
            // stop the rest of the selection.
            try { action(shape); } catch { /* shape may not support the line property */ }
        }

        /// <summary>
        /// Applies outline weight in points to selected shapes, expanding groups recursively.
        /// Also makes the outline visible.
        /// </summary>
        public void ApplyLineWeight(ShapeRange shapeRange, float weightPoints)
        {
            // The outer catch only sees errors from reading the range itself, since per-shape line
            // errors are swallowed in ForEachShapeDeep.
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    ForEachShapeDeep(shapeRange[i], s =>
                    {
                        // The line is made visible before the weight is set, so the new weight
                        // shows on shapes that had no outline.
                        s.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        s.Line.Weight = weightPoints;
                    });
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error applying outline weight", ex);
            }
        }

        /// <summary>
        /// Applies outline dash style to selected shapes, expanding groups recursively.
        /// </summary>
        public void ApplyLineDash(ShapeRange shapeRange, Microsoft.Office.Core.MsoLineDashStyle dashStyle)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    ForEachShapeDeep(shapeRange[i], s =>
                    {
                        // As with weight, the outline is turned on so that the dash style is
                        // visible.
                        s.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        s.Line.DashStyle = dashStyle;
                    });
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error applying outline dash style", ex);
            }
        }

        /// <summary>
        /// Applies beginning/end arrowhead styles to selected shapes' outlines, expanding groups
        /// recursively.
        /// </summary>
        public void ApplyLineArrows(ShapeRange shapeRange,
            Microsoft.Office.Core.MsoArrowheadStyle beginStyle,
            Microsoft.Office.Core.MsoArrowheadStyle endStyle)
        {
            if (shapeRange == null || shapeRange.Count == 0)
                return;

            try
            {
                for (int i = 1; i <= shapeRange.Count; i++)
                {
                    ForEachShapeDeep(shapeRange[i], s =>
                    {
                        // Arrowheads are set without changing Line.Visible, so the line's current
                        // visibility is kept.
                        s.Line.BeginArrowheadStyle = beginStyle;
                        s.Line.EndArrowheadStyle = endStyle;
                    });
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Error applying line arrowheads", ex);
            }
        }
    }
}
