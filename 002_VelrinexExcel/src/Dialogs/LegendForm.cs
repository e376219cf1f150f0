using System;
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Floating palette for a painted viz's legend.
    /// Deliberately NON-modal so it can sit beside a resizable sheet. It also
    /// hides on close instead of disposing, because the legend
    /// is relevant for as long as that viz's colours are on screen.
    /// </summary>
    public class LegendForm : Form
    {
        private readonly Label _title;
        private readonly Panel _rows;

        public LegendForm()
        {
            Text = "Velrinex Legend";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false;
            TopMost = true;
            ClientSize = new Size(252, 170);
            Font = new Font("Segoe UI", 9f);

            _title = new Label
            {
                Left = 10, Top = 8, Width = 232, Height = 20,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                AutoEllipsis = true
            };
            _rows = new Panel { Left = 0, Top = 30, Width = 252, Height = 138, AutoScroll = true };

            Controls.Add(_title);
            Controls.Add(_rows);
        }

        /// <summary>Replaces the legend content. Caps the palette height so a
        /// 60-category colour-by field can't produce a 900px-tall palette.</summary>
        public void SetLegend(string title, System.Collections.Generic.List<(Color color, string label)> items)
        {
            _title.Text = string.IsNullOrEmpty(title) ? "Legend" : title;
            _rows.Controls.Clear();

            // A null list is treated as empty, so the title still shows over a minimum-height
            // palette.
            if (items == null) items = new System.Collections.Generic.List<(Color, string)>();

            int y = 4;
            foreach (var (color, label) in items)
            {
                var swatch = new Panel { Left = 12, Top = y + 1, Width = 16, Height = 14, BackColor = color, BorderStyle = BorderStyle.FixedSingle };
                // The label is 30px tall but rows step by 24, so a long label can overlap the next
                // row.
                var lbl = new Label { Left = 34, Top = y, Width = 200, Height = 30, Text = label, AutoEllipsis = true };
                _rows.Controls.Add(swatch);
                _rows.Controls.Add(lbl);
                y += 24;
            }

            // Height covers at most 8 rows, and the panel scrolls for more: 3 items give 82, 60
            // items give 202.
            int needed = Math.Min(items.Count, 8) * 24 + 10;
            // The 30 leaves room for the title, and the minimum of 30 keeps an empty legend from
            // collapsing.
            ClientSize = new Size(252, 30 + Math.Max(needed, 30));

            // Runs after the resize so the bottom-right position uses the new height.
            PositionBottomRight();
        }

        private void PositionBottomRight()
        {
            try
            {
                // Uses only the primary screen's working area, keeping clear of the taskbar.
                Rectangle a = Screen.PrimaryScreen.WorkingArea;
                Left = a.Right - Width - 24;
                Top = a.Bottom - Height - 48;
            }
            catch { /* headless */ }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into a hide; shutdown and owner closes still dispose the
            // form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
