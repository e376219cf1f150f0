/*
 * Collects growth-arrow definitions for a chart of _pointCount periods, together with one shared
 * look for all the arrows. The constructor builds the form, suggests an offset and a height from
 * the largest value, and starts with one arrow spanning the first to the last period. The list box
 * and Arrows share indices: each item is the Describe text of the arrow at the same position. The
 * editors act on the selected arrow through EditSelected and PeriodsChanged. _loading stops change
 * events raised while the dialog itself fills the editors or rewrites a list item from being
 * treated as user edits. The look is copied from the controls into the public properties only in
 * Ok_Click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Lets the user define one or more growth (CAGR) arrows between chart periods and their
    /// look; the caller reads the public properties after the dialog closes and draws only if
    /// Applied is true.
    /// </summary>
    public class GrowthArrowDialog : Form
    {
        /// <summary>
        /// Upper bound of the offset and height spinners, in value-axis units.
        /// </summary>
        private const decimal ValueLimit = 1000000000000m;

        /// <summary>
        /// The arrows to draw, in list order
        /// </summary>
        public List<GrowthArrowSpec> Arrows { get; } = new List<GrowthArrowSpec>();

        /// <summary>
        /// Gap between a bar top and the arrow end, in value-axis units
        /// </summary>
        public double ArrowOffset { get; private set; }

        /// <summary>
        /// Height of the arrow's top above the highest bar it spans, in value-axis units
        /// </summary>
        public double ArrowHeight { get; private set; }

        public GrowthArrowLineStyle LineStyle { get; private set; } = GrowthArrowLineStyle.Elbow;
        public Color LineColor { get; private set; } = Color.FromArgb(64, 64, 64);
        public float LineWeight { get; private set; } = 1.25f;

        /// <summary>
        /// "Rectangle", "Rounded rectangle" or "Oval"
        /// </summary>
        public string LabelShape { get; private set; } = "Rounded rectangle";

        public bool LabelFill { get; private set; }
        public bool LabelBorder { get; private set; } = true;
        public bool MatchLineColor { get; private set; }
        public bool FontBold { get; private set; } = true;

        /// <summary>
        /// Set only by OK; closing the window any other way leaves it false.
        /// </summary>
        public bool Applied { get; private set; }

        private readonly int _pointCount;
        private readonly double[] _yValues;
        private readonly ListBox _arrowList;
        private readonly NumericUpDown _start;
        private readonly NumericUpDown _end;
        private readonly NumericUpDown _rate;
        private readonly CheckBox _linkCheck;
        private readonly TextBox _linkAddress;
        private readonly NumericUpDown _offset;
        private readonly NumericUpDown _height;
        private readonly ComboBox _styleCombo;
        private readonly Button _colorButton;
        private readonly NumericUpDown _weight;
        private readonly ComboBox _shapeCombo;
        private readonly CheckBox _fillCheck;
        private readonly CheckBox _borderCheck;
        private readonly CheckBox _matchColorCheck;
        private readonly CheckBox _boldCheck;
        /// <summary>
        /// True while code rather than the user is setting editor or list values; handlers that see
        /// it return without touching an arrow.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// pointCount is the number of chart periods; yValues their values (for the suggested rates)
        /// </summary>
        public GrowthArrowDialog(int pointCount, double[] yValues)
        {
            // A count below 1 becomes 1, so each period spinner keeps a Maximum of at least its
            // Minimum of 1.
            _pointCount = Math.Max(1, pointCount);
            _yValues = yValues ?? new double[0];

            // Offset and height are suggested from the tallest value, so the arrow clears the bars.
            double top = _yValues.Length > 0 && _yValues.Max() > 0 ? _yValues.Max() : 1;
            // With a largest value of 250 the offset becomes 12.5 and the height 25; when no value
            // is positive, top is 1, giving 0.05 and 0.1.
            ArrowOffset = Math.Round(top * 0.05, 2);
            ArrowHeight = Math.Round(top * 0.10, 2);

            Text = "Growth Arrows";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 470);
            Font = new Font("Segoe UI", 9f);

            // Arrows
            _arrowList = new ListBox { Left = 12, Top = 12, Width = 340, Height = 96 };
            var add = new Button { Text = "Add", Left = 362, Top = 12, Width = 86, Height = 26 };
            var remove = new Button { Text = "Remove", Left = 362, Top = 44, Width = 86, Height = 26 };
            Controls.Add(_arrowList);
            Controls.Add(add);
            Controls.Add(remove);

            // Minimum 1 pulls the start spinner's initial value up to 1, while the end spinner
            // starts on the last period.
            _start = AddRow("Start period", new NumericUpDown { Minimum = 1, Maximum = _pointCount }, 12, 118);
            _end = AddRow("End period", new NumericUpDown { Minimum = 1, Maximum = _pointCount, Value = _pointCount }, 234, 118);
            // The rate spinner works in percent with one decimal; arrows store a fraction, and
            // ClampRate converts between the two.
            _rate = AddRow("Growth rate (%)", new NumericUpDown { Minimum = -100000m, Maximum = 100000m, DecimalPlaces = 1 }, 12, 150);
            _linkCheck = new CheckBox { Text = "Link to cell", Left = 234, Top = 150, Width = 96 };
            _linkAddress = new TextBox { Left = 334, Top = 150, Width = 114, Enabled = false };
            Controls.Add(_linkCheck);
            Controls.Add(_linkAddress);

            // Look
            _offset = AddRow("Offset", new NumericUpDown { Minimum = 0, Maximum = ValueLimit, DecimalPlaces = 2, Value = (decimal)ArrowOffset }, 12, 196);
            _height = AddRow("Height", new NumericUpDown { Minimum = 0, Maximum = ValueLimit, DecimalPlaces = 2, Value = (decimal)ArrowHeight }, 234, 196);
            // Item order follows GrowthArrowLineStyle, so the selected index is the enum value.
            _styleCombo = AddRow("Line style", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 12, 228);
            _styleCombo.Items.AddRange(new object[] { "Elbow", "Angled", "Flat" });
            _styleCombo.SelectedIndex = (int)LineStyle;
            _weight = AddRow("Weight (pt)", new NumericUpDown { Minimum = 0.25m, Maximum = 10m, DecimalPlaces = 2, Increment = 0.25m, Value = (decimal)LineWeight }, 234, 228);
            _colorButton = AddRow("Line color", new Button { BackColor = LineColor, FlatStyle = FlatStyle.Flat }, 12, 260);
            _colorButton.Click += (s, e) =>
            {
                using (var cd = new ColorDialog { Color = _colorButton.BackColor, FullOpen = true })
                {
                    if (cd.ShowDialog(this) == DialogResult.OK) _colorButton.BackColor = cd.Color;
                }
            };
            _shapeCombo = AddRow("Label shape", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 234, 260);
            _shapeCombo.Items.AddRange(new object[] { "Rectangle", "Rounded rectangle", "Oval" });
            // Selecting by the LabelShape string makes "Rounded rectangle" the starting choice.
            _shapeCombo.SelectedItem = LabelShape;

            _fillCheck = new CheckBox { Text = "Filled label", Left = 12, Top = 300, Width = 200, Checked = LabelFill };
            _borderCheck = new CheckBox { Text = "Label border", Left = 234, Top = 300, Width = 200, Checked = LabelBorder };
            _matchColorCheck = new CheckBox { Text = "Label text in line color", Left = 12, Top = 330, Width = 200, Checked = MatchLineColor };
            _boldCheck = new CheckBox { Text = "Bold label", Left = 234, Top = 330, Width = 200, Checked = FontBold };
            Controls.Add(_fillCheck);
            Controls.Add(_borderCheck);
            Controls.Add(_matchColorCheck);
            Controls.Add(_boldCheck);

            var ok = new Button { Text = "OK", Left = 276, Top = 430, Width = 80, Height = 28 };
            // Cancel closes through its DialogResult; OK has none and goes through Ok_Click, so
            // the properties are only copied on OK.
            var cancel = new Button { Text = "Cancel", Left = 368, Top = 430, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // Each Add appends an arrow over the whole series with its computed rate and selects
            // it.
            add.Click += (s, e) => AddArrow(1, _pointCount);
            remove.Click += (s, e) => RemoveSelectedArrow();
            _arrowList.SelectedIndexChanged += (s, e) => LoadSelectedArrow();
            _start.ValueChanged += (s, e) => PeriodsChanged();
            _end.ValueChanged += (s, e) => PeriodsChanged();
            // A typed 7.5 is stored as 0.075.
            _rate.ValueChanged += (s, e) => EditSelected(a => a.GrowthRate = (double)_rate.Value / 100.0);
            _linkCheck.CheckedChanged += (s, e) =>
            {
                _linkAddress.Enabled = _linkCheck.Checked;
                EditSelected(a => a.IsLinkedToCell = _linkCheck.Checked);
            };
            // The address is stored trimmed, so surrounding spaces never reach the arrow or its
            // list text.
            _linkAddress.TextChanged += (s, e) => EditSelected(a => a.LinkedCellAddress = _linkAddress.Text.Trim());

            // One arrow over the whole series to start with.
            AddArrow(1, _pointCount);
        }

        /// <summary>
        /// Compound annual growth between two 1-based periods, earlier to later. Returns 0 when
        /// it is undefined (same period, or a start value that is not positive).
        /// </summary>
        private double ComputeGrowthRate(int startPeriod, int endPeriod)
        {
            // Periods are put in order and made 0-based. With values {100, 110, 121} and periods 3
            // and 1, first is 0, last is 2, and (121 / 100)^(1/2) - 1 gives 0.1. A period past the
            // end of the values returns 0.
            int first = Math.Min(startPeriod, endPeriod) - 1;
            int last = Math.Max(startPeriod, endPeriod) - 1;
            if (first == last || first < 0 || last >= _yValues.Length)
                return 0;
            double from = _yValues[first], to = _yValues[last];
            // A start value of zero or below, or a negative end value, returns 0; an end value of
            // 0 returns -1, a full fall.
            if (from <= 0 || to < 0)
                return 0;
            return Math.Pow(to / from, 1.0 / (last - first)) - 1;
        }

        private void AddArrow(int startPeriod, int endPeriod)
        {
            Arrows.Add(new GrowthArrowSpec
            {
                StartPeriod = startPeriod,
                EndPeriod = endPeriod,
                GrowthRate = ComputeGrowthRate(startPeriod, endPeriod)
            });
            // The new item's index matches the arrow's, and selecting it raises
            // SelectedIndexChanged, which loads the arrow into the editors.
            _arrowList.Items.Add(Describe(Arrows[Arrows.Count - 1]));
            _arrowList.SelectedIndex = Arrows.Count - 1;
        }

        private void RemoveSelectedArrow()
        {
            int index = _arrowList.SelectedIndex;
            if (index < 0) return;
            Arrows.RemoveAt(index);
            _arrowList.Items.RemoveAt(index);
            // The selection moves to the item that took the removed one's place, or to the new
            // last item. Once the list is empty, the editors keep their values and edits are
            // ignored because no index is selected.
            if (_arrowList.Items.Count > 0)
                _arrowList.SelectedIndex = Math.Min(index, _arrowList.Items.Count - 1);
        }

        private void LoadSelectedArrow()
        {
            int index = _arrowList.SelectedIndex;
            if (_loading || index < 0) return;
            var arrow = Arrows[index];
            // Without the flag, setting _start and _end would fire PeriodsChanged and replace the
            // arrow's stored or typed rate with a recomputed one.
            _loading = true;
            _start.Value = arrow.StartPeriod;
            _end.Value = arrow.EndPeriod;
            _rate.Value = ClampRate(arrow.GrowthRate);
            _linkCheck.Checked = arrow.IsLinkedToCell;
            _linkAddress.Text = arrow.LinkedCellAddress ?? "";
            _linkAddress.Enabled = arrow.IsLinkedToCell;
            _loading = false;
        }

        /// <summary>
        /// New periods give the arrow the growth rate between them.
        /// </summary>
        private void PeriodsChanged()
        {
            if (_loading) return;
            EditSelected(a =>
            {
                // The spinners are read as they stand, so a start after the end is stored as
                // given; ComputeGrowthRate still measures from the earlier period to the later
                // one.
                a.StartPeriod = (int)_start.Value;
                a.EndPeriod = (int)_end.Value;
                a.GrowthRate = ComputeGrowthRate(a.StartPeriod, a.EndPeriod);
            });
            int index = _arrowList.SelectedIndex;
            if (index < 0) return;
            // The recomputed rate is shown in the spinner with _loading set, so the rate handler
            // does not write the rounded percentage back over the exact fraction.
            _loading = true;
            _rate.Value = ClampRate(Arrows[index].GrowthRate);
            _loading = false;
        }

        private void EditSelected(Action<GrowthArrowSpec> edit)
        {
            int index = _arrowList.SelectedIndex;
            if (_loading || index < 0) return;
            edit(Arrows[index]);
            // Replacing the item's text may drop the selection; it is put back without reloading
            // the editor the user is typing in.
            _loading = true;
            _arrowList.Items[index] = Describe(Arrows[index]);
            _arrowList.SelectedIndex = index;
            _loading = false;
        }

        private decimal ClampRate(double rate)
        {
            // The fraction becomes percent rounded to one decimal and is held within the spinner's
            // range: 0.1234 shows as 12.3, and a rate of 2000 shows as 100000.
            return (decimal)Math.Max((double)_rate.Minimum, Math.Min((double)_rate.Maximum, Math.Round(rate * 100, 1)));
        }

        private static string Describe(GrowthArrowSpec arrow)
        {
            // Linked arrows show their address; the others show the rate in percent with one
            // decimal. Start 1, end 5 and rate 0.084 give "Period 1 → 5: 8.4%".
            string label = arrow.IsLinkedToCell ? "linked to " + arrow.LinkedCellAddress : (arrow.GrowthRate * 100).ToString("0.0") + "%";
            return string.Format("Period {0} → {1}: {2}", arrow.StartPeriod, arrow.EndPeriod, label);
        }

        private T AddRow<T>(string label, T control, int left, int top) where T : Control
        {
            // The label takes the first 100 pixels and the control the next 114, so the rows fit
            // in columns starting at 12 and 234.
            Controls.Add(new Label { Text = label, Left = left, Top = top + 3, Width = 100 });
            control.Left = left + 100;
            control.Top = top;
            control.Width = 114;
            Controls.Add(control);
            return control;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            ArrowOffset = (double)_offset.Value;
            ArrowHeight = (double)_height.Value;
            // The index is cast straight to the enum because the items were added in enum order.
            LineStyle = (GrowthArrowLineStyle)_styleCombo.SelectedIndex;
            LineColor = _colorButton.BackColor;
            LineWeight = (float)_weight.Value;
            // If no shape is selected, the earlier value is kept.
            LabelShape = _shapeCombo.SelectedItem as string ?? LabelShape;
            LabelFill = _fillCheck.Checked;
            LabelBorder = _borderCheck.Checked;
            MatchLineColor = _matchColorCheck.Checked;
            FontBold = _boldCheck.Checked;
            // Applied is set before Close, so a caller reading it after the dialog returns sees
            // true only on this path.
            Applied = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
