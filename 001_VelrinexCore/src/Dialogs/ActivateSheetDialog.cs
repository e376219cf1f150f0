/*
 * A fixed-size dialog that lists the given sheet names and selects the first one. A double-click
 * on a selected name, the OK button or Enter closes it with OK, and Cancel or Esc closes it with
 * Cancel. Callers read SelectedSheet after it closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Velrinex.Core.Dialogs
{
    /// <summary>
    /// Lets the user pick a sheet by name; a double-click or OK confirms the choice.
    /// </summary>
    public class ActivateSheetDialog : Form
    {
        private readonly ListBox _sheetListBox;

        /// <summary>
        /// The chosen sheet's name, or null when none is selected.
        /// </summary>
        public string SelectedSheet => _sheetListBox.SelectedItem as string;

        public ActivateSheetDialog(List<string> sheetNames)
        {
            Text = "Activate Sheet";
            Width = 300;
            Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            Font = new System.Drawing.Font("Segoe UI", 9F);

            _sheetListBox = new ListBox { Left = 12, Top = 12, Width = 260, Height = 260 };
            // A null list is treated as empty, which leaves the box blank and SelectedSheet null.
            _sheetListBox.Items.AddRange((sheetNames ?? new List<string>()).ToArray());
            if (_sheetListBox.Items.Count > 0)
                _sheetListBox.SelectedIndex = 0;
            _sheetListBox.DoubleClick += (s, e) =>
            {
                // With nothing selected, for example on an empty list, a double-click does nothing
                // rather than returning OK with no sheet.
                if (_sheetListBox.SelectedItem != null)
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };
            Controls.Add(_sheetListBox);

            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 116, Top = 284, Width = 75, Height = 24 };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 197, Top = 284, Width = 75, Height = 24 };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // AcceptButton and CancelButton tie Enter and Esc to these buttons, whose DialogResult
            // values close the dialog without click handlers.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
