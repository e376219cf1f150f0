/*
 * Fills a tree with one root node per color in the snapshot's color inventory and, under each
 * root, one child node per place that color is used. Roots are ordered by word count, highest
 * first, and show at most 50 children each. A root's Tag holds its ColorUsage, and the owner-draw
 * handler uses that to paint a swatch. A child's Tag holds its ColorUsageLocation, which a
 * double-click turns into a NavigateRequested event. Populate switches between the tree and a
 * placeholder label, so only one of them is visible at a time.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrinex.PowerPoint.DeckCheck.Snapshot;

namespace Velrinex.PowerPoint.DeckCheck.UI
{
    /// <summary>
    /// Side panel listing snapshot colors (<c>DeckSnapshot.ColorInventory</c>) with occurrence counts, 
    /// and a tree breaking each color down to the slides and shapes that use it.
    /// </summary>
    public sealed class ColorInventoryView : Panel
    {
        private readonly TreeView _tree;
        private readonly Label _emptyLabel;

        /// <summary>
        /// Fires only for location nodes. The panel does no navigation itself; subscribers carry
        /// out the jump.
        /// </summary>
        public event EventHandler<ColorLocationNavigation> NavigateRequested;

        public ColorInventoryView()
        {
            BackColor = Color.White;
            DoubleBuffered = true;

            _tree = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                ShowLines = false,
                Font = new Font("Segoe UI", 9f),
                HideSelection = false,
                Visible = false,
            };
            // Owner-drawn text makes DrawNode run for every node. Tree_DrawNode still lets the
            // default renderer draw the text.
            _tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            _tree.DrawNode += Tree_DrawNode;
            _tree.NodeMouseDoubleClick += Tree_NodeMouseDoubleClick;

            _emptyLabel = new Label
            {
                Text = "Run an analysis to see the color inventory.",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(120, 120, 120),
                Font = new Font("Segoe UI", 9.5f),
            };

            // Both controls dock Fill, so they occupy the same area. Populate keeps exactly one of
            // them visible.
            Controls.Add(_tree);
            Controls.Add(_emptyLabel);
        }

        public void Populate(DeckSnapshot snapshot)
        {
            // Clearing first means a null or empty snapshot also removes the nodes from an earlier
            // run.
            _tree.Nodes.Clear();
            if (snapshot == null || snapshot.ColorInventory.Count == 0)
            {
                _tree.Visible = false;
                _emptyLabel.Visible = true;
                return;
            }

            _emptyLabel.Visible = false;
            _tree.Visible = true;

            // OrderByDescending is stable, so colors with equal word counts keep the inventory's
            // order.
            foreach (var usage in snapshot.ColorInventory.Values.OrderByDescending(u => u.WordCount))
            {
                var color = usage.Color;

                var root = new TreeNode($"RGB({color.R},{color.G},{color.B})   —   {usage.WordCount} words, {usage.ShapeCount} shapes")
                {
                    Tag = usage,
                };

                // Caps the children at 50 per color. The root text still shows the full word and
                // shape counts, so it can report more uses than there are children.
                foreach (var hit in usage.Locations.Take(50))
                {
                    var child = new TreeNode($"Slide {hit.SlideIndex}  •  {hit.DisplayLabel}  ({hit.Surface})")
                    {
                        Tag = hit,
                    };
                    root.Nodes.Add(child);
                }
                _tree.Nodes.Add(root);
            }
        }

        private void Tree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Root nodes carry a ColorUsage, so this cast gives null for them and no event fires.
            var loc = e.Node?.Tag as ColorUsageLocation;
            if (loc != null)
                NavigateRequested?.Invoke(this, new ColorLocationNavigation
                {
                    SlideIndex = loc.SlideIndex,
                    ShapeId = loc.ShapeId,
                    ShapeName = loc.ShapeName,
                    Surface = loc.Surface,
                });
        }

        private void Tree_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            // The text itself is drawn by the default renderer; color nodes get a small swatch painted to its left.
            e.DrawDefault = true;

            // Only roots carry a ColorUsage; location nodes get no swatch.
            var usage = e.Node.Tag as ColorUsage;
            if (usage == null) return;

            var g = e.Graphics;
            var bounds = e.Bounds;
            // Draw color square to the left of the node bounds
            using (var b = new SolidBrush(usage.Color))
                g.FillRectangle(b, bounds.X - 16, bounds.Y + 3, 12, 12);
            // The 12px square starts 16px left of the text bounds, which leaves a 4px gap before
            // the text. It is outlined in grey so that light colors stay visible against the white
            // background.
            using (var p = new Pen(Color.FromArgb(160, 160, 160), 1f))
                g.DrawRectangle(p, bounds.X - 16, bounds.Y + 3, 12, 12);
        }
    }

    /// <summary>A navigation request the Color Inventory fires when the user double-clicks; runner handles the actual jump.</summary>
    public sealed class ColorLocationNavigation
    {
        /// <summary>
        /// Values are copied straight from the clicked ColorUsageLocation, so handlers never need
        /// to read tree Tags.
        /// </summary>
        public int SlideIndex { get; set; }
        public string ShapeId { get; set; }
        public string ShapeName { get; set; }
        public ColorSurface Surface { get; set; }
    }
}
