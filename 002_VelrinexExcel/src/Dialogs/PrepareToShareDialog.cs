/*
 * Builds a fixed-size dialog that collects share-preparation choices as boolean properties, which
 * the caller reads after the dialog closes. The constructor lays everything out once. Section
 * headers and toggle rows go into a scrolling panel, stacked by a running y offset passed by
 * reference, while the title and both buttons sit on the form outside it. Each toggle row pairs a
 * label with a private ToggleSwitch, and the switch's change callback writes one property. Clear
 * Selections turns every registered switch off through those same callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    public class PrepareToShareDialog : Form
    {
        public bool ReplaceFormulasWithValues { get; private set; } = true;
        public bool CheckForFormulaErrors { get; private set; }
        public bool RemoveRangeNames { get; private set; }
        public bool CleanCellContents { get; private set; }
        public bool RecolorCellFonts { get; private set; }
        public bool ResetPrintAreas { get; private set; }
        public bool HidePageBreaks { get; private set; }
        public bool HideGridlines { get; private set; } = true;
        public bool ZoomSheetsTo100 { get; private set; } = true;
        public bool ReturnSheetsToA1 { get; private set; } = true;
        public bool ActivateFirstSheet { get; private set; }
        public bool RemoveHiddenSheets { get; private set; }
        public bool BuryHiddenSheets { get; private set; }
        public bool DeleteHiddenRowsColumns { get; private set; }
        public bool CollapseGroupedRowsColumns { get; private set; }
        public bool ExpandGroupedRowsColumns { get; private set; }
        public bool RemoveCharts { get; private set; }
        public bool RemoveWatches { get; private set; }
        public bool RemoveInk { get; private set; }
        public bool RemoveCommentsAndNotes { get; private set; }
        public bool RemoveDocumentProperties { get; private set; }
        public bool RemoveCustomXML { get; private set; }
        public bool BreakHyperlinks { get; private set; }
        /// <summary>
        /// Driven by the two radio buttons, not by a switch, so Clear Selections leaves it
        /// unchanged.
        /// </summary>
        public bool ApplyToCopy { get; private set; }
        public bool AttachToEmail { get; private set; }
        /// <summary>
        /// Set only by the Prepare To Share button. Closing the form any other way leaves it false,
        /// while the other properties still hold the switch states.
        /// </summary>
        public bool Applied { get; private set; }

        /// <summary>
        /// Holds every header, toggle row and radio button. AddSectionHeader and AddToggle add to
        /// it, so it must be created before they run.
        /// </summary>
        private Panel _scrollPanel;

        public PrepareToShareDialog()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Prepare To Share";
            // Height 650 fits the scroll panel, which spans 38 to 568, and the buttons at 574 and
            // 610 below it.
            ClientSize = new Size(300, 650);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            var title = new Label
            {
                Text = "Prepare To Share",
                Location = new Point(14, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            };
            Controls.Add(title);

            _scrollPanel = new Panel
            {
                Location = new Point(0, 38),
                Size = new Size(300, 530),
                AutoScroll = true,
                BackColor = Color.White,
            };
            Controls.Add(_scrollPanel);

            // Running vertical position inside the scroll panel. Each header adds 34, each toggle
            // 26 and each section gap 10, so rows never overlap, and AutoScroll reaches whatever
            // lies past 530 pixels.
            int y = 4;

            AddSectionHeader("Formulas / Values", ref y);
            AddToggle("Replace formulas with values", true,
                v => ReplaceFormulasWithValues = v, ref y);
            AddToggle("Check for formula errors", false,
                v => CheckForFormulaErrors = v, ref y);
            AddToggle("Remove range names", false,
                v => RemoveRangeNames = v, ref y);
            AddToggle("Clean cell contents", false,
                v => CleanCellContents = v, ref y);

            y += 10;
            AddSectionHeader("Appearance", ref y);
            AddToggle("Recolor cell fonts", false,
                v => RecolorCellFonts = v, ref y);
            AddToggle("Reset print areas", false,
                v => ResetPrintAreas = v, ref y);
            AddToggle("Hide page breaks", false,
                v => HidePageBreaks = v, ref y);
            AddToggle("Hide gridlines", true,
                v => HideGridlines = v, ref y);
            AddToggle("Zoom sheets to 100%", true,
                v => ZoomSheetsTo100 = v, ref y);
            AddToggle("Return sheets to cell A1", true,
                v => ReturnSheetsToA1 = v, ref y);
            AddToggle("Activate first sheet", false,
                v => ActivateFirstSheet = v, ref y);

            y += 10;
            AddSectionHeader("Visibility", ref y);
            AddToggle("Remove hidden sheets", false,
                v => RemoveHiddenSheets = v, ref y);
            AddToggle("Bury hidden sheets", false,
                v => BuryHiddenSheets = v, ref y);
            AddToggle("Delete hidden rows/columns", false,
                v => DeleteHiddenRowsColumns = v, ref y);
            AddToggle("Collapse grouped rows/columns", false,
                v => CollapseGroupedRowsColumns = v, ref y);
            AddToggle("Expand grouped rows/columns", false,
                v => ExpandGroupedRowsColumns = v, ref y);

            y += 10;
            AddSectionHeader("Content", ref y);
            AddToggle("Remove charts", false,
                v => RemoveCharts = v, ref y);
            AddToggle("Remove watches", false,
                v => RemoveWatches = v, ref y);
            AddToggle("Remove ink", false,
                v => RemoveInk = v, ref y);

            y += 10;
            AddSectionHeader("Information / Data", ref y);
            AddToggle("Remove comments & notes", false,
                v => RemoveCommentsAndNotes = v, ref y);
            AddToggle("Remove document properties", false,
                v => RemoveDocumentProperties = v, ref y);
            AddToggle("Remove custom XML", false,
                v => RemoveCustomXML = v, ref y);
            AddToggle("Break hyperlinks", false,
                v => BreakHyperlinks = v, ref y);

            y += 10;
            AddSectionHeader("Options", ref y);

            // Both radio buttons share the scroll panel as their container, so WinForms keeps them
            // mutually exclusive. This one starts checked to match ApplyToCopy starting false.
            var rbThisWorkbook = new RadioButton
            {
                Text = "Apply to this workbook",
                Location = new Point(18, y),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 8.5F),
            };
            // Checked is set in the initializer before this handler is attached, so the handler
            // does not run at startup.
            rbThisWorkbook.CheckedChanged += (s, e) =>
            {
                if (rbThisWorkbook.Checked) ApplyToCopy = false;
            };
            _scrollPanel.Controls.Add(rbThisWorkbook);
            y += 22;

            var rbCopy = new RadioButton
            {
                Text = "Apply to a copy of this workbook",
                Location = new Point(18, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5F),
            };
            // Each handler acts only when its own button becomes checked and ignores the other
            // button's unchecking, so each switch makes a single assignment.
            rbCopy.CheckedChanged += (s, e) =>
            {
                if (rbCopy.Checked) ApplyToCopy = true;
            };
            _scrollPanel.Controls.Add(rbCopy);
            y += 24;

            // Separator line
            var sepLine = new Panel
            {
                Location = new Point(14, y),
                Size = new Size(256, 1),
                BackColor = Color.FromArgb(220, 220, 220),
            };
            _scrollPanel.Controls.Add(sepLine);
            y += 6;

            // Registered like the other toggles, so Clear Selections turns it off too.
            AddToggle("Attach workbook to email", false,
                v => AttachToEmail = v, ref y);

            y += 10;

            // Bottom buttons
            var btnClear = new Button
            {
                Text = "Clear Selections",
                Location = new Point(14, 574),
                Size = new Size(272, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(60, 60, 60),
            };
            btnClear.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            // The bottom buttons go on the form, not in the scroll panel, so they stay in view
            // while the options scroll.
            btnClear.Click += BtnClear_Click;
            Controls.Add(btnClear);

            var btnApply = new Button
            {
                Text = "Prepare To Share",
                Location = new Point(14, 610),
                Size = new Size(272, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 140, 70),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
            };
            btnApply.FlatAppearance.BorderSize = 0;
            // Records the confirmation before closing; the caller checks Applied to decide whether
            // to act on the selections.
            btnApply.Click += (s, e) =>
            {
                Applied = true;
                Close();
            };
            Controls.Add(btnApply);

            // Pressing Enter runs the same handler as clicking Prepare To Share.
            AcceptButton = btnApply;
        }

        /// <summary>
        /// Adds a bordered heading panel at y, then advances y by 34: its 30-pixel height plus 4
        /// pixels of spacing.
        /// </summary>
        private void AddSectionHeader(string text, ref int y)
        {
            var panel = new Panel
            {
                Location = new Point(10, y),
                Size = new Size(264, 30),
                BackColor = Color.White,
            };
            panel.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Drawing to Width - 1 and Height - 1 keeps the right and bottom border edges
                // inside the panel.
                using (var pen = new Pen(Color.FromArgb(220, 220, 220)))
                    e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
                using (var font = new Font("Segoe UI", 9.5F, FontStyle.Bold))
                using (var brush = new SolidBrush(Color.FromArgb(50, 50, 50)))
                    e.Graphics.DrawString(text, font, brush, 8, 5);
            };
            _scrollPanel.Controls.Add(panel);
            y += 34;
        }

        /// <summary>
        /// Adds one labelled switch row at y, wires the setter in as the switch's callback,
        /// registers the switch for Clear Selections and advances y by 26.
        /// </summary>
        private void AddToggle(string label, bool defaultOn, Action<bool> setter, ref int y)
        {
            var lbl = new Label
            {
                Text = label,
                Location = new Point(18, y + 4),
                Size = new Size(190, 18),
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(60, 60, 60),
            };
            _scrollPanel.Controls.Add(lbl);

            // Initializer assignments run in order, so IsOn is set while OnChanged is still null,
            // and the setter is not called at that point.
            var toggle = new ToggleSwitch
            {
                Location = new Point(228, y + 2),
                Size = new Size(40, 20),
                IsOn = defaultOn,
                OnChanged = setter,
            };
            _scrollPanel.Controls.Add(toggle);

            _toggleSwitches.Add(toggle);

            // Hence this explicit call; without it, a default-on row would show as on while its
            // property stayed unset. Default-off rows need no call, because each of their
            // properties starts false.
            if (defaultOn)
                setter(true);

            y += 26;
        }

        /// <summary>
        /// A field initializer runs before the constructor body, so this list already exists when
        /// BuildUI calls AddToggle, even though it is declared further down.
        /// </summary>
        private List<ToggleSwitch> _toggleSwitches = new List<ToggleSwitch>();

        /// <summary>
        /// Turns each registered switch off. The IsOn setter invokes the switch's callback, so
        /// every property backed by a switch becomes false.
        /// </summary>
        private void BtnClear_Click(object sender, EventArgs e)
        {
            foreach (var t in _toggleSwitches)
            {
                t.IsOn = false;
                t.Invalidate();
            }
        }

        /// <summary>
        /// Draws a rounded on/off switch and flips its state on each mouse click.
        /// </summary>
        private class ToggleSwitch : Control
        {
            private bool _isOn;
            /// <summary>
            /// Receives the new value on every IsOn assignment, including ones that leave the value
            /// unchanged and ones made from code, such as Clear Selections.
            /// </summary>
            public Action<bool> OnChanged;

            public bool IsOn
            {
                get => _isOn;
                set
                {
                    _isOn = value;
                    OnChanged?.Invoke(value);
                    Invalidate();
                }
            }

            public ToggleSwitch()
            {
                // User painting with double buffering and no separate background erase avoids
                // flicker when the switch repaints after each change.
                SetStyle(
                    ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                    true);
                Size = new Size(40, 20);
                Cursor = Cursors.Hand;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                int h = Height;
                int w = Width;

                // Background
                var bgColor = _isOn
                    ? Color.FromArgb(30, 140, 70)
                    : Color.FromArgb(200, 200, 200);

                // The corner argument is h / 2; at the default 40 by 20 size that is 10, so each
                // corner arc sits in a 10 by 10 box.
                using (var path = CreateRoundedRectPath(0, 0, w, h, h / 2))
                using (var brush = new SolidBrush(bgColor))
                    g.FillPath(brush, path);

                // Circle
                int circleSize = h - 4;
                // The knob is the height minus a 2-pixel inset on each side. At 40 by 20 it is 16
                // pixels wide, drawn at x 2 when off and at 40 - 16 - 2 = 22 when on.
                int circleX = _isOn ? w - circleSize - 2 : 2;

                using (var brush = new SolidBrush(Color.White))
                    g.FillEllipse(brush, circleX, 2, circleSize, circleSize);

                // A faint semi-transparent outline separates the white knob from the light grey
                // off background.
                using (var pen = new Pen(Color.FromArgb(40, 0, 0, 0), 0.5F))
                    g.DrawEllipse(pen, circleX, 2, circleSize, circleSize);
            }

            /// <summary>
            /// Calls the base first so MouseClick subscribers still run, then inverts the state,
            /// which fires OnChanged and repaints.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                IsOn = !IsOn;
            }

            /// <summary>
            /// Traces the same clockwise four-arc outline as FillRoundedRectangle, with r as the
            /// size of each arc's box; the caller owns and disposes the returned path.
            /// </summary>
            private GraphicsPath CreateRoundedRectPath(int x, int y, int w, int h, int r)
            {
                var path = new GraphicsPath();
                path.AddArc(x, y, r, r, 180, 90);
                path.AddArc(x + w - r, y, r, r, 270, 90);
                path.AddArc(x + w - r, y + h - r, r, r, 0, 90);
                path.AddArc(x, y + h - r, r, r, 90, 90);
                path.CloseFigure();
                return path;
            }
        }
    }
}
