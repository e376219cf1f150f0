/*
 * A fixed-size WinForms dialog that gathers a set of on/off choices about what to strip from a
 * presentation, plus where to apply them, and exposes them as read-only boolean properties for the
 * caller to read once the dialog closes. The constructor builds every control through BuildUI,
 * which stacks section headers and toggle rows down a scrolling panel by threading one running
 * vertical offset through the helpers by reference. Each toggle holds a setter lambda that writes
 * its matching property, so the properties stay in step with the switches as the user clicks. The
 * Clear Selections button turns every toggle off through those same setters. The Prepare To Share
 * button sets Applied and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Velrinex.PowerPoint.Dialogs
{
    public class PPTPrepareToShareDialog : Form
    {
        // Common options
        public bool RemoveNotes { get; private set; } = true;
        /// <summary>
        /// The three options that start on here match the toggles that AddToggle creates with
        /// defaultOn true, which also call their setters with true.
        /// </summary>
        public bool RemoveComments { get; private set; } = true;
        public bool RemoveDocumentProperties { get; private set; } = true;

        // Advanced options
        public bool RemoveHiddenSlides { get; private set; }
        /// <summary>
        /// These start false, and their toggles start off, so their setters are only called once
        /// the user flips them.
        /// </summary>
        public bool RemoveAnimations { get; private set; }
        public bool RemoveTransitions { get; private set; }
        public bool RemoveHyperlinks { get; private set; }
        public bool RemoveInkAnnotations { get; private set; }
        public bool RemoveEmbeddedObjects { get; private set; }
        public bool RemoveCustomXml { get; private set; }
        public bool DisableFontEmbedding { get; private set; }
        public bool ResetImageCrops { get; private set; }

        // Options
        public bool ApplyToCopy { get; private set; }
        public bool AttachToEmail { get; private set; }

        /// <summary>
        /// Only the Prepare To Share button sets this, so closing the window any other way leaves
        /// it false and the option values should be treated as not confirmed.
        /// </summary>
        public bool Applied { get; private set; }

        private Panel _scrollPanel;
        /// <summary>
        /// Holds every switch made by AddToggle so Clear Selections can reset them; the two radio
        /// buttons are not in it, so clearing leaves ApplyToCopy unchanged.
        /// </summary>
        private List<ToggleSwitch> _toggleSwitches = new List<ToggleSwitch>();

        public PPTPrepareToShareDialog()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Prepare To Share";
            ClientSize = new Size(300, 630);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            // Header label
            Label header = new Label
            {
                Text = "Prepare To Share",
                Location = new Point(14, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            Controls.Add(header);

            // Scroll panel area
            _scrollPanel = new Panel
            {
                Location = new Point(0, 38),
                Size = new Size(300, 510),
                AutoScroll = true,
                BackColor = Color.White
            };
            Controls.Add(_scrollPanel);

            // The running top offset inside the scroll panel: each header adds 34 and each toggle
            // row adds 26, e.g. the Notes header sits at 4, its toggle at 38, and after the
            // 8-pixel gap the Slides header lands at 72.
            int y = 4;

            // ── NOTES ──
            AddSectionHeader("Notes", ref y);
            AddToggle("Remove presenter notes", true, v => RemoveNotes = v, ref y);

            y += 8;
            AddSectionHeader("Slides", ref y);
            AddToggle("Remove hidden slides", false, v => RemoveHiddenSlides = v, ref y);
            AddToggle("Remove animations", false, v => RemoveAnimations = v, ref y);
            AddToggle("Remove slide transitions", false, v => RemoveTransitions = v, ref y);

            y += 8;
            AddSectionHeader("Content", ref y);
            AddToggle("Remove comments", true, v => RemoveComments = v, ref y);
            AddToggle("Remove hyperlinks / actions", false, v => RemoveHyperlinks = v, ref y);
            AddToggle("Remove ink annotations", false, v => RemoveInkAnnotations = v, ref y);
            AddToggle("Remove embedded OLE objects", false, v => RemoveEmbeddedObjects = v, ref y);

            y += 8;
            AddSectionHeader("Properties", ref y);
            AddToggle("Remove document properties", true, v => RemoveDocumentProperties = v, ref y);
            AddToggle("Remove custom XML data", false, v => RemoveCustomXml = v, ref y);
            AddToggle("Disable font embedding", false, v => DisableFontEmbedding = v, ref y);

            y += 8;
            AddSectionHeader("Images", ref y);
            AddToggle("Reset image crop areas", false, v => ResetImageCrops = v, ref y);

            y += 8;
            AddSectionHeader("Options", ref y);

            // Apply to this presentation
            RadioButton rbThis = new RadioButton
            {
                Text = "Apply to this presentation",
                Location = new Point(18, y),
                AutoSize = true,
                Checked = true,
                Font = new Font("Segoe UI", 8.5f)
            };
            // Both radio buttons share _scrollPanel as parent and so form one group;
            // CheckedChanged fires on both as the selection moves, and only the one becoming
            // checked writes ApplyToCopy.
            rbThis.CheckedChanged += delegate { if (rbThis.Checked) ApplyToCopy = false; };
            _scrollPanel.Controls.Add(rbThis);
            y += 22;

            // Apply to copy
            RadioButton rbCopy = new RadioButton
            {
                Text = "Apply to a copy of this presentation",
                Location = new Point(18, y),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f)
            };
            rbCopy.CheckedChanged += delegate { if (rbCopy.Checked) ApplyToCopy = true; };
            _scrollPanel.Controls.Add(rbCopy);
            y += 24;

            // Separator
            Panel sep = new Panel
            {
                Location = new Point(14, y),
                Size = new Size(256, 1),
                BackColor = Color.FromArgb(220, 220, 220)
            };
            _scrollPanel.Controls.Add(sep);
            // Leaves a small gap under the one-pixel separator before the email toggle row.
            y += 6;

            // Attach to email
            AddToggle("Attach to email after preparing", false, v => AttachToEmail = v, ref y);

            // ── Bottom buttons ──
            Button clearBtn = new Button
            {
                Text = "Clear Selections",
                Location = new Point(14, 554),
                Size = new Size(272, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            // The bottom buttons sit on the form below the scroll panel, which ends at 548 (38 +
            // 510), so they stay visible however far the list is scrolled.
            clearBtn.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            clearBtn.Click += delegate
            {
                foreach (ToggleSwitch ts in _toggleSwitches)
                {
                    // Assigning IsOn neither notifies nor repaints, so the setter is called and
                    // the switch invalidated by hand; the email toggle is cleared along with the
                    // rest.
                    ts.IsOn = false;
                    if (ts.OnChanged != null) ts.OnChanged(false);
                    ts.Invalidate();
                }
            };
            Controls.Add(clearBtn);

            Button share = new Button
            {
                Text = "Prepare To Share",
                Location = new Point(14, 590),
                Size = new Size(272, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 140, 70),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            share.FlatAppearance.BorderSize = 0;
            // Applied is the only signal the caller gets that the choices were confirmed; no
            // DialogResult is set here.
            share.Click += delegate { Applied = true; Close(); };
            Controls.Add(share);

            // Pressing Enter anywhere in the dialog runs the same click handler as the Prepare To
            // Share button.
            AcceptButton = share;
        }

        /// <summary>
        /// Adds a bordered, 30-pixel-high header panel whose text is drawn in its Paint handler,
        /// then moves y down 34, which leaves a 4-pixel gap before the next row.
        /// </summary>
        private void AddSectionHeader(string text, ref int y)
        {
            Panel hdr = new Panel
            {
                Location = new Point(10, y),
                Size = new Size(264, 30),
                BackColor = Color.White
            };
            hdr.Paint += delegate (object s, PaintEventArgs e)
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Pen pen = new Pen(Color.FromArgb(220, 220, 220), 1f))
                    e.Graphics.DrawRectangle(pen, 0, 0, hdr.Width - 1, hdr.Height - 1);
                using (Font f = new Font("Segoe UI", 9.5f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(50, 50, 50)))
                    e.Graphics.DrawString(text, f, b, 8f, 5f);
            };
            _scrollPanel.Controls.Add(hdr);
            y += 34;
        }

        /// <summary>
        /// Places the label at the left and the switch at x 228 on the same row, stores the setter
        /// as the switch's change callback, and registers the switch for clearing.
        /// </summary>
        private void AddToggle(string label, bool defaultOn, Action<bool> setter, ref int y)
        {
            Label lbl = new Label
            {
                Text = label,
                Location = new Point(18, y + 4),
                Size = new Size(200, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            _scrollPanel.Controls.Add(lbl);

            ToggleSwitch ts = new ToggleSwitch
            {
                Location = new Point(228, y + 2),
                Size = new Size(40, 20),
                IsOn = defaultOn,
                OnChanged = setter
            };
            _scrollPanel.Controls.Add(ts);
            _toggleSwitches.Add(ts);

            // Apply initial state
            if (defaultOn) setter(true);

            y += 26;
        }

        // ── Inner ToggleSwitch control ──
        private sealed class ToggleSwitch : Control
        {
            public bool IsOn { get; set; }
            public Action<bool> OnChanged { get; set; }

            public ToggleSwitch()
            {
                // Painting is done entirely in OnPaint and double-buffered, so repainting on each
                // toggle does not flicker.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // Flips the state first, then notifies the setter with the new value, then
                // repaints so the track colour and knob position match.
                IsOn = !IsOn;
                if (OnChanged != null) OnChanged(IsOn);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The track is drawn as a bar inset 4 pixels top and bottom, green when on and
                // grey when off.
                Color trackColor = IsOn ? Color.FromArgb(30, 140, 70) : Color.FromArgb(180, 180, 180);
                using (SolidBrush br = new SolidBrush(trackColor))
                    g.FillRectangle(br, 1, 4, Width - 2, Height - 8);

                // The knob is a circle of diameter Height - 4; for the 40x20 switch it spans x 22
                // to 38 when on and 2 to 18 when off, keeping a 2-pixel margin at either end.
                int knobX = IsOn ? Width - Height + 2 : 2;
                using (SolidBrush white = new SolidBrush(Color.White))
                    g.FillEllipse(white, knobX, 2, Height - 4, Height - 4);
            }
        }
    }
}
