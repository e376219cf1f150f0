/*
 * Draws a progress ring with a status line centered below it. Reset, SetPercent and SetText each
 * store new state and call Invalidate, so the next OnPaint redraws from the stored fields. The
 * stored percent is kept between 0 and 100 and sets how far the green arc sweeps over a grey
 * track.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Velrinex.PowerPoint.DeckCheck.UI
{
    /// <summary>
    /// Full-panel overlay shown while the Deck Check engine is running. A circular arc grows as the
    /// engine's progress callback feeds in new percentages, and the center label shows the current
    /// phase so the user sees visible motion rather than a static results panel.
    /// </summary>
    public sealed class ProgressOverlay : Control
    {
        private int _percent;
        /// <summary>
        /// This text is shown until Reset or SetText replaces it. Reset sets it to "Preparing...".
        /// </summary>
        private string _text = "Analyzing...";

        public ProgressOverlay()
        {
            // User painting with double buffering lets frequent percent updates repaint without
            // flicker. ResizeRedraw re-centers the ring whenever the control is resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        public void Reset()
        {
            _percent = 0;
            _text = "Preparing...";
            Invalidate();
        }

        public void SetPercent(int value)
        {
            // Out-of-range values are clamped. For example, 130 becomes 100 and -5 becomes 0.
            _percent = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }

        public void SetText(string text)
        {
            // A null argument becomes an empty string, so OnPaint draws no text.
            _text = text ?? string.Empty;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            IconPainters.EnableAntialias(g);

            var rect = ClientRectangle;
            using (var bg = new SolidBrush(Color.White)) g.FillRectangle(bg, rect);

            int size = 72;
            // The 72px ring is centered, then raised 20px to leave room for the status text below
            // it.
            var circleRect = new Rectangle((rect.Width - size) / 2, (rect.Height - size) / 2 - 20, size, size);

            using (var bgArc = new Pen(Color.FromArgb(232, 234, 238), 6f))
                g.DrawEllipse(bgArc, circleRect);

            // For example, 25% gives a 90-degree sweep. Drawing starts at -90 degrees (the top of
            // the ring) and runs clockwise.
            float sweep = _percent * 3.6f; // 100% = 360 degrees
            // At 0% only the grey track is drawn.
            if (sweep > 0)
            {
                using (var arc = new Pen(Color.FromArgb(34, 170, 110), 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, circleRect, -90, sweep);
            }

            using (var font = new Font("Segoe UI", 9.5f))
            using (var txtBrush = new SolidBrush(Color.FromArgb(90, 95, 105)))
            {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The text band is 24px tall and sits 10px below the ring. It spans the full width
                // so that centered text lines up under the ring.
                var textRect = new Rectangle(0, circleRect.Bottom + 10, rect.Width, 24);
                g.DrawString(_text, font, txtBrush, textRect, sf);
            }
        }
    }
}
