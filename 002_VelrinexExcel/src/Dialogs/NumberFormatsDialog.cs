/*
 * Lets the user edit named lists of number-format entries on a deep copy, showing one list at a
 * time in a grid. Switching lists first writes the grid back into the list being left (ReadGrid)
 * and then loads the new one (ShowCycle). _shownCycle records which list the grid currently holds.
 * Closing with OK writes the grid back once more, so Cycles holds every edit. Edits to lists left
 * earlier are already in Cycles even if the dialog is cancelled, but the caller's own dictionary
 * is never changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Excel.Utilities;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Edits the number format cycles one cycle at a time, a row per entry (name, format, align
    /// right); the caller reads Cycles after OK.
    /// </summary>
    public class NumberFormatsDialog : Form
    {
        /// <summary>
        /// The edited cycles by name, rows with an empty format dropped.
        /// </summary>
        public Dictionary<string, List<NumberFormatEntry>> Cycles { get; }

        private readonly ComboBox _cycleCombo;
        private readonly DataGridView _grid;
        private string _shownCycle;

        public NumberFormatsDialog(Dictionary<string, List<NumberFormatEntry>> cycles)
        {
            // Each entry is copied into a new object, so editing in the grid never reaches the
            // caller's lists or entries.
            Cycles = cycles.ToDictionary(c => c.Key, c => c.Value.Select(e => new NumberFormatEntry { Name = e.Name, Format = e.Format, AlignRight = e.AlignRight }).ToList());
            Text = "Number Formats";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 340);
            Font = new Font("Segoe UI", 9f);

            _cycleCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 12), Size = new Size(240, 23) };
            _cycleCombo.Items.AddRange(Cycles.Keys.ToArray<object>());
            Controls.Add(_cycleCombo);

            _grid = new DataGridView { Location = new Point(12, 44), Size = new Size(496, 250), AllowUserToAddRows = true, RowHeadersVisible = false };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", Width = 150 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Format", Width = 250 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Align right", Width = 80 });
            Controls.Add(_grid);

            _cycleCombo.SelectedIndexChanged += (s, e) => ShowCycle((string)_cycleCombo.SelectedItem);
            // Selecting index 0 fires ShowCycle before any cycle is shown. ReadGrid then returns
            // at once because _shownCycle is still null. With no cycles, the grid stays empty and
            // nothing is read back.
            if (_cycleCombo.Items.Count > 0) _cycleCombo.SelectedIndex = 0;

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(352, 306), Size = new Size(75, 25) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(433, 306), Size = new Size(75, 25) };
            // DialogResult is OK here only when the OK button closed the form. The grid is read
            // back then, because the list handler reads it only when switching cycles.
            FormClosing += (s, e) => { if (DialogResult == DialogResult.OK) ReadGrid(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private void ShowCycle(string name)
        {
            // This must run before _shownCycle changes, or the grid's rows would be saved under
            // the newly chosen name.
            ReadGrid();
            _shownCycle = name;
            _grid.Rows.Clear();
            foreach (var entry in Cycles[name])
                _grid.Rows.Add(entry.Name, entry.Format, entry.AlignRight);
        }

        // Takes the grid's rows back into the cycle shown.
        private void ReadGrid()
        {
            if (_shownCycle == null) return;
            // Commits a cell that is still being edited, so its typed value is in Value before the
            // rows are read.
            _grid.EndEdit();
            var entries = new List<NumberFormatEntry>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                string format = Convert.ToString(row.Cells[1].Value);
                // Rows without a format are dropped, so a name typed without a format is lost. A
                // format without a name is kept with an empty name.
                if (string.IsNullOrEmpty(format)) continue;
                entries.Add(new NumberFormatEntry
                {
                    Name = Convert.ToString(row.Cells[0].Value) ?? "",
                    Format = format,
                    AlignRight = row.Cells[2].Value is bool right && right
                });
            }
            // The shown cycle's list is replaced as a whole, so deleted rows disappear from the
            // cycle.
            Cycles[_shownCycle] = entries;
        }
    }
}
