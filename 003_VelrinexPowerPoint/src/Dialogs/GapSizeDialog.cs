/*
 * Asks for a gap value between 0 and 10 in steps of 0.05. GapSize keeps the constructor default
 * unless OK is clicked, so closing the dialog any other way leaves the default.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Dialog for entering gap size between shapes
    /// </summary>
    public class GapSizeDialog : Form
    {
        private NumericUpDown _numericUpDown;
        private Button _okButton;

        public float GapSize { get; private set; }

        public GapSizeDialog(float defaultGap = 0.1f)
        {
            GapSize = defaultGap;
            InitializeComponent(defaultGap);
        }

        private void InitializeComponent(float defaultGap)
        {
            this.Text = "Gap Size";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new System.Drawing.Size(220, 60);
            this.ShowInTaskbar = false;
            this.AcceptButton = null;

            _numericUpDown = new NumericUpDown();
            _numericUpDown.DecimalPlaces = 2;
            _numericUpDown.Increment = 0.05M;
            _numericUpDown.Minimum = 0M;
            _numericUpDown.Maximum = 10M;
            _numericUpDown.Value = (decimal)defaultGap;
            _numericUpDown.Location = new System.Drawing.Point(15, 18);
            _numericUpDown.Size = new System.Drawing.Size(100, 23);
            _numericUpDown.TabIndex = 0;

            _okButton = new Button();
            _okButton.Text = "OK";
            _okButton.Location = new System.Drawing.Point(130, 16);
            _okButton.Size = new System.Drawing.Size(70, 27);
            _okButton.TabIndex = 1;
            _okButton.Click += OkButton_Click;
            this.AcceptButton = _okButton;

            this.Controls.Add(_numericUpDown);
            this.Controls.Add(_okButton);
        }

        private void OkButton_Click(object sender, System.EventArgs e)
        {
            GapSize = (float)_numericUpDown.Value;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
