using System;
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Options for Add Target Band; the caller reads the public properties after the dialog
    /// closes and adds the band only if Applied is true.
    /// </summary>
    public class TargetBandDialog : Form
    {
        private const decimal ValueLimit = 1000000000000m;

        public double LowerBound { get; private set; }
        public double UpperBound { get; private set; }
        public Color BandColor { get; private set; } = Color.FromArgb(146, 208, 80);

        /// <summary>
        /// Band transparency in percent, 0 (opaque) to 100 (invisible)
        /// </summary>
        public double Transparency { get; private set; } = 60;

        /// <summary>
        /// Set only by OK; closing the window any other way leaves it false.
        /// </summary>
        public bool Applied { get; private set; }

        private readonly NumericUpDown _lower;
        private readonly NumericUpDown _upper;
        private readonly Button _colorButton;
        private readonly NumericUpDown _transparency;

        /// <summary>
        /// Opens with the suggested bounds filled in
        /// </summary>
        public TargetBandDialog(double lower, double upper)
        {
            LowerBound = lower;
            UpperBound = upper;

            Text = "Target Band";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 190);
            Font = new Font("Segoe UI", 9f);

            _lower = AddRow("Lower bound", NewValueBox(lower), 12);
            _upper = AddRow("Upper bound", NewValueBox(upper), 44);
            _colorButton = AddRow("Band color", new Button { BackColor = BandColor, FlatStyle = FlatStyle.Flat }, 76);
            _colorButton.Click += (s, e) =>
            {
                using (var cd = new ColorDialog { Color = _colorButton.BackColor, FullOpen = true })
                {
                    if (cd.ShowDialog(this) == DialogResult.OK) _colorButton.BackColor = cd.Color;
                }
            };
            _transparency = AddRow("Transparency (%)", new NumericUpDown { Minimum = 0, Maximum = 100, Value = (decimal)Transparency }, 108);

            var ok = new Button { Text = "OK", Left = 124, Top = 150, Width = 80, Height = 28 };
            var cancel = new Button { Text = "Cancel", Left = 210, Top = 150, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
            ok.Click += Ok_Click;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static NumericUpDown NewValueBox(double value)
        {
            var box = new NumericUpDown { Minimum = -ValueLimit, Maximum = ValueLimit, DecimalPlaces = 2 };
            // Suggested bounds outside the box's range (or NaN) are clamped rather than thrown on.
            box.Value = double.IsNaN(value) ? 0m : (decimal)Math.Max((double)-ValueLimit, Math.Min((double)ValueLimit, value));
            return box;
        }

        private T AddRow<T>(string label, T control, int top) where T : Control
        {
            Controls.Add(new Label { Text = label, Left = 12, Top = top + 3, Width = 110 });
            control.Left = 130;
            control.Top = top;
            control.Width = 158;
            Controls.Add(control);
            return control;
        }

        private void Ok_Click(object sender, EventArgs e)
        {
            LowerBound = (double)_lower.Value;
            UpperBound = (double)_upper.Value;
            BandColor = _colorButton.BackColor;
            Transparency = (double)_transparency.Value;
            Applied = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
