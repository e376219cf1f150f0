/*
 * Builds the rule settings UI from RuleCatalog and from a DeckCheckConfig that the host must
 * assign to Config before calling ReloadFromConfig. For each category that has rules, it adds a
 * header label and then one RuleSettingsRow per rule. These are stacked by hand at a running y
 * offset inside an auto-sized inner panel. Each row writes severity and parameter edits straight
 * into the shared config and raises Changed, which the view relays as ConfigChanged. The Close and
 * Reset buttons only raise events, and Reset only after the user confirms; applying the defaults
 * and reloading are left to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.UI
{
    /// <summary>
    /// Settings panel. Lists rules grouped by category, each with a severity cycle button and
    /// optional inline parameters.
    /// </summary>
    public sealed class SettingsView : Panel
    {
        private readonly Panel _inner;
        private readonly Button _closeBtn;
        private readonly Button _resetBtn;

        public event EventHandler CloseRequested;
        public event EventHandler ConfigChanged;
        public event EventHandler ResetRequested;

        /// <summary>
        /// Rows keep the reference they were built with. Assigning a new config affects nothing
        /// until ReloadFromConfig runs again.
        /// </summary>
        public DeckCheckConfig Config { get; set; }

        /// <summary>
        /// One ToolTip instance serves every row. AutoPopDelay of 20000 ms keeps long rule
        /// descriptions on screen for 20 seconds.
        /// </summary>
        private readonly ToolTip _ruleToolTip = new ToolTip
        {
            AutoPopDelay = 20000,
            InitialDelay = 400,
            ReshowDelay = 100,
            ShowAlways = true,
            IsBalloon = false,
        };

        public SettingsView()
        {
            BackColor = Color.White;
            // Lets the view scroll once the inner panel grows taller than the visible area.
            AutoScroll = true;
            DoubleBuffered = true;

            // Close button sits at the top of the panel
            _closeBtn = new Button
            {
                Text = "Close Settings",
                Dock = DockStyle.Top,
                Height = 34,
                Margin = new Padding(0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(30, 40, 50),
                Font = new Font("Segoe UI", 9.5f),
            };
            _closeBtn.FlatAppearance.BorderColor = Color.FromArgb(220, 220, 220);
            _closeBtn.FlatAppearance.BorderSize = 1;
            _closeBtn.Click += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);

            // Reset button at the bottom
            _resetBtn = new Button
            {
                Text = "Reset to Defaults",
                Dock = DockStyle.Bottom,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(70, 80, 100),
                Font = new Font("Segoe UI", 9f),
            };
            _resetBtn.FlatAppearance.BorderColor = Color.FromArgb(220, 220, 220);
            _resetBtn.Click += (s, e) =>
            {
                // Cancel does nothing. OK only raises ResetRequested; the actual reset and any
                // reload are done by the subscriber.
                if (MessageBox.Show(this,
                    "Reset all Deck Check rules to their default severities?",
                    "Reset Deck Check",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question) == DialogResult.OK)
                {
                    ResetRequested?.Invoke(this, EventArgs.Empty);
                }
            };

            _inner = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.White,
            };
            // Docking is laid out starting from the last-added control. The close button therefore
            // takes the top edge and the reset button the bottom edge before _inner docks below
            // the close button.
            Controls.Add(_inner);
            Controls.Add(_resetBtn);
            Controls.Add(_closeBtn);
        }

        /// <summary>Rebuilds hosted rows against the current Config.</summary>
        public void ReloadFromConfig()
        {
            // Without a config nothing is rebuilt, and any existing rows stay in place.
            if (Config == null) return;

            // Pause single layout cycle if building many controls; AutoSize updates after each one otherwise
            _inner.SuspendLayout();
            // Old rows and headers are removed first so that a second reload doesn't stack
            // duplicates.
            _inner.Controls.Clear();

            // y is the top of the next control to place, starting with 6px of padding.
            int y = 6;

            // Enum.GetValues returns categories in ascending enum value order, which sets the
            // display order of the groups.
            foreach (DeckCheckCategory cat in Enum.GetValues(typeof(DeckCheckCategory)))
            {
                var rules = RuleCatalog.InCategory(cat).ToList();
                // Categories with no rules get no header at all.
                if (rules.Count == 0) continue;

                // Category header
                var header = CreateCategoryHeader(cat.ToDisplayName());
                header.Location = new Point(0, y);
                // This is the view's current width. OnClientSizeChanged later corrects it to the
                // client width once a scrollbar appears or the view is resized.
                header.Width = Width;
                header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _inner.Controls.Add(header);
                y += header.Height;

                foreach (var rule in rules)
                {
                    var row = new RuleSettingsRow(rule, Config);
                    row.Location = new Point(0, y);
                    row.Width = Width;
                    row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    // Each row's Changed is relayed as ConfigChanged, so subscribers see every
                    // severity and parameter edit.
                    row.Changed += (s, e) => ConfigChanged?.Invoke(this, EventArgs.Empty);
                    _inner.Controls.Add(row);
                    
                    // A tooltip is attached only when the rule has a non-blank description.
                    if (!string.IsNullOrWhiteSpace(rule.Description))
                    {
                        _ruleToolTip.SetToolTip(row, rule.Description);
                    }
                    
                    y += row.Height;
                }

                y += 6; // gap between categories
            }

            // The height is set explicitly from the final offset plus 12px of bottom padding. For
            // example, one category with two parameterless rules gives 6 + 28 + 30 + 30 + 6 = 100,
            // so the height is 112.
            _inner.Height = y + 12;
            _inner.ResumeLayout();
        }

        /// <summary>
        /// ClientSize excludes a visible vertical scrollbar, so rows never extend under it.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // Keep the rows stretched to fill panel width regardless of scrollbar visibility
            foreach (Control c in _inner.Controls)
                c.Width = ClientSize.Width;
        }

        private Control CreateCategoryHeader(string name)
        {
            // The 28px height must match the y step ReloadFromConfig adds after each header.
            return new Label
            {
                Text = name,
                Height = 28,
                Padding = new Padding(12, 8, 0, 4),
                Font = new Font("Segoe UI Semibold", 10f),
                ForeColor = Color.FromArgb(30, 40, 55),
                BackColor = Color.FromArgb(248, 249, 251),
            };
        }
    }

    /// <summary>One settings row: name, severity button, optional parameter controls.</summary>
    public sealed class RuleSettingsRow : Control
    {
        private readonly RuleDefinition _rule;
        /// <summary>
        /// This is the same config instance SettingsView holds. Every edit in the row is written
        /// directly into it.
        /// </summary>
        private readonly DeckCheckConfig _config;
        /// <summary>
        /// Set only in OnPaint. Until the first paint it is empty, so clicks do not cycle the
        /// severity.
        /// </summary>
        private Rectangle _circleRect;
        private readonly System.Collections.Generic.List<Control> _paramControls = new System.Collections.Generic.List<Control>();

        public event EventHandler Changed;

        public RuleSettingsRow(RuleDefinition rule, DeckCheckConfig config)
        {
            _rule = rule;
            _config = config;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;

            // The height is a 30px title line plus 26px per parameter. For example, two parameters
            // give 82px.
            int h = 30;
            if (rule.Parameters.Count > 0)
            {
                // Each parameter takes a row below the header line
                h += rule.Parameters.Count * 26;
            }
            Height = h;

            BuildParamControls();
        }

        private void BuildParamControls()
        {
            // Each parameter renders on its own line beneath the title, indented under the name.
            int y = 30;
            foreach (var p in _rule.Parameters)
            {
                var label = new Label
                {
                    Text = p.DisplayName,
                    Location = new Point(36, y + 4),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(90, 95, 105),
                };
                Controls.Add(label);
                _paramControls.Add(label);

                // Parameters of any other kind get only their label.
                if (p.Kind == RuleParameterKind.IntNumber)
                {
                    // Minimum and Maximum are set before Value. The clamp then keeps a stored
                    // out-of-range value from throwing; for example, with Max 100 a stored 250
                    // shows as 100. When nothing is stored, the parameter's default value is used.
                    var spin = new NumericUpDown
                    {
                        Minimum = p.Min ?? 0,
                        Maximum = p.Max ?? 99999,
                        Value = Math.Max(p.Min ?? 0, Math.Min(p.Max ?? 99999, _config.GetParamInt(_rule.RuleId, p.Key, Convert.ToInt32(p.DefaultValue)))),
                        Width = 58,
                        Location = new Point(Width - 70, y + 1),
                        Font = new Font("Segoe UI", 8.5f),
                        Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    };
                    // Every value change, including each spinner step, writes to the config and
                    // raises Changed.
                    spin.ValueChanged += (s, e) =>
                    {
                        _config.SetParam(_rule.RuleId, p.Key, (int)spin.Value);
                        Changed?.Invoke(this, EventArgs.Empty);
                    };
                    Controls.Add(spin);
                    _paramControls.Add(spin);
                }
                else if (p.Kind == RuleParameterKind.Dropdown)
                {
                    var combo = new ComboBox
                    {
                        DropDownStyle = ComboBoxStyle.DropDownList,
                        Width = 110,
                        Location = new Point(Width - 120, y + 1),
                        Font = new Font("Segoe UI", 8.5f),
                        Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    };
                    foreach (var opt in p.Options) combo.Items.Add(opt);
                    combo.DisplayMember = "DisplayName";
                    combo.ValueMember = "Value";

                    // For dropdown parameters, DefaultValue is cast to string here.
                    var current = _config.GetParamString(_rule.RuleId, p.Key, (string)p.DefaultValue);
                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        if (((ParameterOption)combo.Items[i]).Value == current)
                        {
                            combo.SelectedIndex = i;
                            break;
                        }
                    }
                    // The initial selection happens before the handler is attached, so it neither
                    // writes to the config nor raises Changed. If the stored value matches no
                    // option, the first option is shown.
                    if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;

                    combo.SelectedIndexChanged += (s, e) =>
                    {
                        var sel = combo.SelectedItem as ParameterOption;
                        if (sel != null)
                        {
                            _config.SetParam(_rule.RuleId, p.Key, sel.Value);
                            Changed?.Invoke(this, EventArgs.Empty);
                        }
                    };
                    Controls.Add(combo);
                    _paramControls.Add(combo);
                }

                y += 26;
            }
        }

        /// <summary>
        /// Only a press inside the severity circle changes anything. Invalidate then repaints the
        /// circle and the name in the new severity's colors.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (_circleRect.Contains(e.Location))
            {
                _config.CycleSeverity(_rule.RuleId);
                Changed?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            IconPainters.EnableAntialias(g);

            var r = ClientRectangle;
            using (var bg = new SolidBrush(Color.White)) g.FillRectangle(bg, r);
            using (var line = new Pen(Color.FromArgb(240, 240, 240), 1f))
               g.DrawLine(line, 12, r.Bottom - 1, r.Right - 12, r.Bottom - 1);

            // Severity selector circle
            int circleSize = 16;
            // Recomputed on every paint; OnMouseDown uses it for hit testing.
            _circleRect = new Rectangle(12, 7, circleSize, circleSize);
            var severity = _config.GetSeverity(_rule.RuleId);
            switch (severity)
            {
                case CheckSeverity.High:   IconPainters.DrawSeverityCircle(g, _circleRect, IconPainters.SeverityHigh, false); break;
                case CheckSeverity.Medium: IconPainters.DrawSeverityCircle(g, _circleRect, IconPainters.SeverityMedium, false); break;
                case CheckSeverity.Low:    IconPainters.DrawSeverityCircle(g, _circleRect, IconPainters.SeverityLow, false); break;
                // Off, and any value not listed above, is drawn in the Off color with the last
                // argument set to true.
                default:                   IconPainters.DrawSeverityCircle(g, _circleRect, IconPainters.SeverityOff, true); break;
            }

            using (var nameFont = new Font("Segoe UI", 9.5f))
            using (var nameBrush = new SolidBrush(severity == CheckSeverity.Off ? Color.FromArgb(140, 145, 155) : Color.FromArgb(35, 40, 50)))
            {
                // The name is drawn at x = 36, the same indent as the parameter labels beneath it.
                g.DrawString(_rule.DisplayName, nameFont, nameBrush, 36, 6);
            }
        }
    }
}
