using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Lists the precedents or dependents of a cell; the caller goes to the chosen one when the
    /// dialog closes with OK.
    /// </summary>
    public class TraceDialog : Form
    {
        private readonly ListBox _list;

        /// <summary>
        /// Index of the chosen item, -1 when none
        /// </summary>
        public int SelectedIndex => _list.SelectedIndex;

        public TraceDialog(string title, IList<string> items)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 250);
            Font = new Font("Segoe UI", 9f);

            _list = new ListBox { Left = 12, Top = 12, Width = 296, Height = 190, IntegralHeight = false };
            foreach (string item in items) _list.Items.Add(item);
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            _list.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; Close(); };

            var ok = new Button { Text = "Go To", Left = 132, Top = 212, Width = 84, Height = 26, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 224, Top = 212, Width = 84, Height = 26, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.Add(_list);
            Controls.Add(ok);
            Controls.Add(cancel);
        }
    }
}
