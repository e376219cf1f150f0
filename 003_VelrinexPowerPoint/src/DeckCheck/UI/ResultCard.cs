using System;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.UI
{
    /// <summary>
    /// One row in the incoming results list. Shows title, description, the wrench button (apply fix),
    /// the trash button (dismiss), and a thin severity strip on the left edge. Hover highlights the whole card.
    ///
    /// Click on the card body (not on a button) navigates to the affected shape. Click on the
    /// wrench icon either applies the single fix or opens a drop-down listing every available fix.
    /// </summary>
    public sealed class ResultCard : Control
    {
        /// <summary>
        /// Never null: the constructor throws on a null result, so the rest of the class reads it
        /// without checks.
        /// </summary>
        private readonly DeckCheckResult _result;

        /// <summary>
        /// Assigned only in OnPaint. OnMouseDown hit-tests against the last painted positions, so
        /// before the first paint both are empty and every click navigates.
        /// </summary>
        private Rectangle _wrenchRect;
        private Rectangle _trashRect;
        private bool _hover;

        private const int CategoryGlyphSize = 16;
        private const int CategoryGlyphLeftPad = 10;
        // Text column starts after: glyph pad (10) + glyph (16) + gap (6) = 32
        private const int TextLeftWithGlyph = 32;

        public event EventHandler<DeckCheckResult> NavigateClicked;
        public event EventHandler<FixInvocation> FixClicked;
        public event EventHandler<DeckCheckResult> DismissClicked;

        public ResultCard(DeckCheckResult result)
        {
            _result = result ?? throw new ArgumentNullException(nameof(result));
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            Height = 56;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RecomputeHeight();
        }

        /// <summary>
        /// Sizes the card to fit the full description without ellipsis. The title row stays at one
        /// line; the description wraps to as many lines as the remaining width requires.
        /// </summary>
        private void RecomputeHeight()
        {
            if (Width <= 0) return;

            // Match OnPaint: trash (18) + right pad (6) + wrench (18) + gap (6)
            const int rightChrome = 18 + 6 + 18 + 6;
            // Must give the same width that OnPaint uses for text: Width - 6 - 48 - 32 = Width -
            // 86, e.g. 214 for a 300 px card. The floor of 60 keeps the measured width positive on
            // very narrow cards.
            int textWidth = Math.Max(60, Width - 6 - rightChrome - TextLeftWithGlyph);

            using (var descFont = new Font("Segoe UI", 8.5f))
            using (var g = CreateGraphics())
            {
                // Measured with GenericTypographic because OnPaint draws the description with the
                // same format, so the wrapping matches.
                var sf = StringFormat.GenericTypographic;
                var descSize = g.MeasureString(_result.Description ?? string.Empty, descFont, textWidth, sf);
                int descHeight = (int)Math.Ceiling(descSize.Height);

                // Layout inside the card:
                //   top padding 6, title row 22, description, bottom padding 8
                int h = 6 + 22 + descHeight + 8;
                if (h < 52) h = 52;
                // Setting Height raises OnResize, which calls this method again. The inequality
                // check makes that second pass a no-op instead of a loop.
                if (h != Height) Height = h;
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Trash is tested before wrench, and both before navigation, so a button click never
            // also navigates. Dismiss works whether or not the result can be fixed.
            if (_trashRect.Contains(e.Location))
            {
                DismissClicked?.Invoke(this, _result);
                return;
            }

            // A wrench click on a result that cannot auto-fix falls through and navigates like a
            // body click.
            if (_wrenchRect.Contains(e.Location) && _result.CanAutoFix)
            {
                ShowFixMenu(e.Location);
                return;
            }
            // The base handler runs only for body clicks; button clicks return before reaching it.
            NavigateClicked?.Invoke(this, _result);
            base.OnMouseDown(e);
        }

        private void ShowFixMenu(Point atLocation)
        {
            // No fix actions means the click does nothing, even though the wrench may be drawn in
            // the active colour.
            if (_result.FixActions == null || _result.FixActions.Count == 0) return;

            // A single action is invoked directly with no menu.
            if (_result.FixActions.Count == 1)
            {
                FixClicked?.Invoke(this, new FixInvocation { Result = _result, Action = _result.FixActions[0] });
                return;
            }

            var menu = new ContextMenuStrip();
            foreach (var action in _result.FixActions)
            {
                var item = new ToolStripMenuItem(action.Label ?? "Fix")
                {
                    ToolTipText = action.Description ?? string.Empty,
                    Tag = action,
                };
                item.Click += (s, e) =>
                {
                    var a = (FixAction)((ToolStripMenuItem)s).Tag;
                    FixClicked?.Invoke(this, new FixInvocation { Result = _result, Action = a });
                };
                menu.Items.Add(item);
            }

            // The menu is anchored 2 px below the wrench icon rather than at the mouse position.
            menu.Show(this, new Point(_wrenchRect.Left, _wrenchRect.Bottom + 2));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            IconPainters.EnableAntialias(g);

            var rect = ClientRectangle;

            // Background
            using (var bg = new SolidBrush(_hover ? Color.FromArgb(249, 250, 252) : Color.White))
                g.FillRectangle(bg, rect);
            using (var border = new Pen(Color.FromArgb(228, 230, 234), 1f))
                g.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);

            // Severity strip on left
            var strip = SeverityColor(_result.Severity);
            using (var stripBrush = new SolidBrush(strip))
                g.FillRectangle(stripBrush, rect.X, rect.Y, 4, rect.Height);

            // Category glyph (16x16), vertically centered, after severity strip
            var glyph = IconPainters.GlyphForRule(_result.RuleId);
            var glyphRect = new Rectangle(
                rect.X + CategoryGlyphLeftPad,
                rect.Y + (rect.Height - CategoryGlyphSize) / 2,
                CategoryGlyphSize, CategoryGlyphSize);
            IconPainters.DrawCardGlyph(g, glyphRect, glyph, strip);

            // Trash icon at far right
            const int buttonSize = 18;
            const int buttonRightPad = 6;
            // The button rectangles are recomputed on every paint, so they follow the card's
            // current size and height.
            int spareX = rect.Right - buttonRightPad;
            _trashRect = new Rectangle(spareX - buttonSize, rect.Y + (rect.Height - buttonSize) / 2,
                buttonSize, buttonSize);
            IconPainters.DrawTrash(g, _trashRect, Color.FromArgb(150, 150, 150));

            // Wrench icon left of trash
            spareX = _trashRect.Left - 6;
            _wrenchRect = new Rectangle(spareX - buttonSize, rect.Y + (rect.Height - buttonSize) / 2,
                                        buttonSize, buttonSize);
            IconPainters.DrawWrench(g, _wrenchRect, _result.CanAutoFix ? IconPainters.IconStroke : Color.FromArgb(200, 200, 200));

            // Text: title on first row, description on second (wraps). Title column starts after glyph column padding.
            int textLeft = rect.X + TextLeftWithGlyph;
            // This gives the same text width as RecomputeHeight, Width - 86. Change both together.
            int textRight = _wrenchRect.Left - 6;
            var titleRect = new Rectangle(textLeft, rect.Y + 6, textRight - textLeft, 18);
            var descRect = new Rectangle(textLeft, rect.Y + 24, textRight - textLeft, rect.Height - 28);
            using (var titleFont = new Font("Segoe UI Semibold", 9.5f))
            using (var descFont = new Font("Segoe UI", 8.5f))
            using (var titleBrush = new SolidBrush(Color.FromArgb(25, 30, 40)))
            using (var descBrush = new SolidBrush(Color.FromArgb(110, 115, 125)))
            {
                var titleSf = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
                g.DrawString(_result.RuleName ?? string.Empty, titleFont, titleBrush, titleRect, titleSf);

                // LineLimit shows only whole lines, so if the card is too short the last line is
                // dropped rather than drawn half-clipped.
                var descSf = new StringFormat(StringFormat.GenericTypographic);
                descSf.FormatFlags = StringFormatFlags.LineLimit;
                descSf.Trimming = StringTrimming.Word;
                g.DrawString(_result.Description ?? string.Empty, descFont, descBrush, descRect, descSf);
            }
        }

        /// <summary>
        /// Every value other than High, Medium and Low, including Off, falls back to the Off
        /// colour.
        /// </summary>
        private static Color SeverityColor(CheckSeverity severity)
        {
            switch (severity)
            {
                case CheckSeverity.High: return IconPainters.SeverityHigh;
                case CheckSeverity.Medium: return IconPainters.SeverityMedium;
                case CheckSeverity.Low: return IconPainters.SeverityLow;
                default: return IconPainters.SeverityOff;
            }
        }
    }

    /// <summary>Combined arg for fix invocations.</summary>
    public sealed class FixInvocation
    {
        public DeckCheckResult Result { get; set; }
        public FixAction Action { get; set; }
    }
}
