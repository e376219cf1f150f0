/*
 * Collects the settings for drawing a statistics line: the value to draw at, the line's colour,
 * weight and dash style, and what label to show and how. The public properties start at defaults,
 * and the constructor copies them into the controls. Only Ok_Click copies the controls back and
 * sets Applied, so after Cancel or any other close the properties still hold those defaults. Combo
 * indexes are cast straight to and from enums, which ties the order of each item list to the enum
 * members' values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Options for Add Statistics Line; the caller reads the public properties after the dialog
    /// closes and draws only if Applied is true.
    /// </summary>
    public class StatLineDialog : Form
    {
        /// <summary>
        /// Average, median or a custom value
        /// </summary>
        public StatLineType LineType { get; private set; } = StatLineType.Average;

        /// <summary>
        /// The value used when LineType is Custom
        /// </summary>
        public double CustomValue { get; private set; }

        /// <summary>
        /// Default line colour, which is also the colour button's first fill.
        /// </summary>
        public Color LineColor { get; private set; } = Color.FromArgb(89, 89, 89);
        public float LineWeight { get; private set; } = 1.5f;

        /// <summary>
        /// 0 Solid, 1 Dashed, 2 Dotted, 3 Dash-Dot, 4 Dash-Dot-Dot, 5 Long Dash
        /// </summary>
        public int LineStyleIndex { get; private set; } = 1;

        /// <summary>
        /// The label list's index is cast to this enum, so the list items must stay in the enum's
        /// order.
        /// </summary>
        public StatLineLabelContents LabelContents { get; private set; } = StatLineLabelContents.LabelAndValue;
        public bool BoldFont { get; private set; }
        /// <summary>
        /// On by default; the checkbox starts from this value.
        /// </summary>
        public bool MatchLineColor { get; private set; } = true;

        /// <summary>
        /// Set only by OK; closing the window any other way leaves it false.
        /// </summary>
        public bool Applied { get; private set; }

        private readonly ComboBox _typeCombo;
        private readonly NumericUpDown _customValue;
        private readonly Button _colorButton;
        private readonly NumericUpDown _weight;
        private readonly ComboBox _styleCombo;
        private readonly ComboBox _labelCombo;
        private readonly CheckBox _boldCheck;
        private readonly CheckBox _matchColorCheck;

        public StatLineDialog()
        {
            Text = "Statistics Line";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 300);
            Font = new Font("Segoe UI", 9f);

            // Item order follows the enums, so the selected index is the enum value.
            _typeCombo = AddRow("Line at", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 12);
            _typeCombo.Items.AddRange(new object[] { "Average", "Median", "Custom value" });
            // The type list starts on the item for the default type. Because that type is not
            // Custom, the value box below starts disabled to match.
            _typeCombo.SelectedIndex = (int)LineType;
            // The box allows ±1e12 with 4 decimals. On OK its value becomes CustomValue whatever
            // type is chosen, so CustomValue is 0 unless the box was changed.
            _customValue = AddRow("Custom value", new NumericUpDown { Minimum = -1000000000000m, Maximum = 1000000000000m, DecimalPlaces = 4 }, 44);
            _customValue.Enabled = false;
            // Only the Custom item enables the value box. Picking another type disables the box
            // again but keeps its value.
            _typeCombo.SelectedIndexChanged += (s, e) => _customValue.Enabled = _typeCombo.SelectedIndex == (int)StatLineType.Custom;

            _colorButton = AddRow("Line color", new Button { BackColor = LineColor, FlatStyle = FlatStyle.Flat }, 76);
            _colorButton.Click += (s, e) =>
            {
                // The button's BackColor holds the chosen colour until OK. Cancelling the colour
                // picker leaves it unchanged.
                using (var cd = new ColorDialog { Color = _colorButton.BackColor, FullOpen = true })
                {
                    if (cd.ShowDialog(this) == DialogResult.OK) _colorButton.BackColor = cd.Color;
                }
            };
            // Allows 0.25 to 10 points in 0.25 steps, starting from the 1.5 default.
            _weight = AddRow("Weight (pt)", new NumericUpDown { Minimum = 0.25m, Maximum = 10m, DecimalPlaces = 2, Increment = 0.25m, Value = (decimal)LineWeight }, 108);
            _styleCombo = AddRow("Dash style", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 140);
            _styleCombo.Items.AddRange(new object[] { "Solid", "Dashed", "Dotted", "Dash-Dot", "Dash-Dot-Dot", "Long Dash" });
            // Index 1 selects Dashed as the starting style, as listed for LineStyleIndex.
            _styleCombo.SelectedIndex = LineStyleIndex;
            _labelCombo = AddRow("Label", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 172);
            _labelCombo.Items.AddRange(new object[] { "Label and value", "Label only", "Value only", "None" });
            _labelCombo.SelectedIndex = (int)LabelContents;

            _boldCheck = new CheckBox { Text = "Bold label", Left = 12, Top = 206, Width = 130, Checked = BoldFont };
            _matchColorCheck = new CheckBox { Text = "Label in line color", Left = 150, Top = 206, Width = 140, Checked = MatchLineColor };
            Controls.Add(_boldCheck);
            Controls.Add(_matchColorCheck);

            // OK has no DialogResult of its own, so Ok_Click can copy the values first and only
            // then set DialogResult and close.
            var ok = new Button { Text = "OK", Left = 124, Top = 260, Width = 80, Height = 28 };
            var cancel = new Button { Text = "Cancel", Left = 210, Top = 260, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Puts a caption at the left and the control at x 120, 168 wide. The caption sits 3 pixels
        /// lower to line up with the control's text. The control is returned with its own type, so
        /// the caller can keep it in a typed field.
        /// </summary>
        private T AddRow<T>(string label, T control, int top) where T : Control
        {
            Controls.Add(new Label { Text = label, Left = 12, Top = top + 3, Width = 100 });
            control.Left = 120;
            control.Top = top;
            control.Width = 168;
            Controls.Add(control);
            return control;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            // With the lists in enum order, item 2 "Custom value" gives the enum member whose
            // value is 2, which is the same value the enable handler compares with Custom.
            LineType = (StatLineType)_typeCombo.SelectedIndex;
            CustomValue = (double)_customValue.Value;
            LineColor = _colorButton.BackColor;
            // The decimal weight becomes a float; for example, 1.25 stays 1.25.
            LineWeight = (float)_weight.Value;
            LineStyleIndex = _styleCombo.SelectedIndex;
            LabelContents = (StatLineLabelContents)_labelCombo.SelectedIndex;
            BoldFont = _boldCheck.Checked;
            MatchLineColor = _matchColorCheck.Checked;
            // Applied is set before Close, so the caller can read it instead of checking
            // DialogResult.
            Applied = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
