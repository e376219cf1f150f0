/*
 * Lists the entries returned by ShapeLibraryService in a two-column list and lets the user rename
 * or delete entries that are not built-in. Each list item stores its LibraryEntry in Tag, and
 * SelectedEntry reads it back. The rename and delete paths re-check the entry, parse its Id as a
 * Guid and call the service, then reload the whole list on success. Button enabling is recomputed
 * when the selection changes, after every load, and once when the form is first shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.PowerPoint.Services;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Dialog listing the user's Shape Designer library entries with Rename / Delete
    /// for personal ones. Built-in entries are shown for browsing but cannot be deleted
    /// or renamed.
    /// </summary>
    public class ManageLibraryDialog : Form
    {
        private readonly ShapeLibraryService _service;
        private ListView _list;
        private Button _renameButton;
        private Button _deleteButton;
        private Button _closeButton;

        public ManageLibraryDialog(ShapeLibraryService service)
        {
            // Fails at construction when no service is given, because every load, rename and
            // delete goes through it.
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // BuildUi must run before LoadEntries, which fills _list and calls UpdateButtonState
            // on the buttons created here.
            BuildUi();
            LoadEntries();
        }

        private void BuildUi()
        {
            Text = "Manage Library";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(440, 320);
            MinimumSize = new Size(360, 260);

            _list = new ListView
            {
                Location = new Point(12, 12),
                Size = new Size(416, 220),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            _list.Columns.Add("Name", 260);
            _list.Columns.Add("Type", 140);
            _list.SelectedIndexChanged += (s, e) => UpdateButtonState();
            // Double-click bypasses the disabled Rename button, so RenameSelected repeats the
            // built-in check itself and double-clicking a built-in row does nothing.
            _list.DoubleClick += (s, e) => RenameSelected();

            // With RightToLeft flow the first control added sits at the right edge, so Close ends
            // up rightmost, followed by Delete and then Rename.
            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(6)
            };

            // DialogResult.OK lets Close dismiss the dialog without a click handler, and
            // AcceptButton below also maps Enter to it.
            _closeButton = new Button { Text = "Close", Size = new Size(84, 28), DialogResult = DialogResult.OK };
            _deleteButton = new Button { Text = "Delete", Size = new Size(84, 28) };
            _renameButton = new Button { Text = "Rename", Size = new Size(84, 28) };
            _deleteButton.Click += (s, e) => DeleteSelected();
            _renameButton.Click += (s, e) => RenameSelected();

            buttons.Controls.Add(_closeButton);
            buttons.Controls.Add(_deleteButton);
            buttons.Controls.Add(_renameButton);

            Controls.Add(_list);
            Controls.Add(buttons);
            AcceptButton = _closeButton;

            // Clamp to the work area on whatever monitor we land on, in case the
            // dialog is larger than the available space.
            Shown += (s, e) =>
            {
                try
                {
                    var wa = Screen.FromControl(this).WorkingArea;
                    // Only the size shrinks, and the position is left as is: a dialog 500 high on
                    // a working area 400 high becomes 400 high.
                    if (Height > wa.Height) Height = wa.Height;
                    if (Width > wa.Width) Width = wa.Width;
                }
                catch { /* Screen.FromControl can throw if handle isn't valid; ignore */ }
                UpdateButtonState();
            };
        }

        private void LoadEntries()
        {
            // Repainting is suspended while the list is rebuilt, and the finally block restores it
            // even if GetEntries throws.
            _list.BeginUpdate();
            _list.Items.Clear();
            try
            {
                foreach (var entry in _service.GetEntries())
                {
                    var item = new ListViewItem(entry.Name) { Tag = entry };
                    item.SubItems.Add(entry.IsBuiltIn ? "Built-in (read-only)" : "Personal");
                    if (entry.IsBuiltIn) item.ForeColor = SystemColors.GrayText;
                    _list.Items.Add(item);
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            UpdateButtonState();
        }

        private LibraryEntry SelectedEntry()
        {
            // MultiSelect is off, so index 0 is the only possible selection; a Tag that is not a
            // LibraryEntry also yields null.
            return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as LibraryEntry;
        }

        private void UpdateButtonState()
        {
            var entry = SelectedEntry();
            // Both buttons are disabled when nothing is selected or the selected entry is
            // built-in.
            bool personalEntry = entry != null && !entry.IsBuiltIn;
            _renameButton.Enabled = personalEntry;
            _deleteButton.Enabled = personalEntry;
        }

        private void RenameSelected()
        {
            var entry = SelectedEntry();
            if (entry == null || entry.IsBuiltIn) return;
            // An entry whose Id is not a valid Guid is skipped silently, with no message.
            if (!Guid.TryParse(entry.Id, out Guid id)) return;

            string newName = PromptForName("Rename Library Item", entry.Name);
            // Cancelling returns null, which ends here, as do blank input and a name that is
            // unchanged after trimming. The comparison is case-sensitive, so renaming "Logo" to
            // "logo" still goes through.
            if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == entry.Name) return;

            // On success the list is rebuilt from the service, which clears the selection and
            // therefore disables both buttons again.
            if (_service.RenameEntry(id, newName.Trim()))
                LoadEntries();
            else
                MessageBox.Show("Could not rename this item.", "Velrinex");
        }

        private void DeleteSelected()
        {
            var entry = SelectedEntry();
            if (entry == null || entry.IsBuiltIn) return;
            if (!Guid.TryParse(entry.Id, out Guid id)) return;

            var confirm = MessageBox.Show($"Delete \"{entry.Name}\" from your library?", "Velrinex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Anything other than Yes, including closing the box, cancels the delete.
            if (confirm != DialogResult.Yes) return;

            if (_service.DeleteEntry(id))
                LoadEntries();
            else
                MessageBox.Show("Could not delete this item.", "Velrinex");
        }

        /// <summary>
        /// Small single-line input prompt. WinForms has no built-in InputBox.
        /// </summary>
        private static string PromptForName(string title, string initial)
        {
            // The using block disposes the prompt and its controls, and textBox.Text is read
            // before that happens.
            using (var form = new Form())
            {
                form.Text = title;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowInTaskbar = false;
                form.AutoScaleMode = AutoScaleMode.Font;
                form.Font = new Font("Segoe UI", 9F);
                form.ClientSize = new Size(320, 104);

                var label = new Label { Text = "Name:", AutoSize = true, Location = new Point(12, 12) };
                // Typed names are capped at 80 characters, and a null initial value is shown as an
                // empty box.
                var textBox = new TextBox { Location = new Point(12, 33), Size = new Size(296, 23), MaxLength = 80, Text = initial ?? "" };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 68), Size = new Size(75, 27) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 68), Size = new Size(75, 27) };

                form.Controls.Add(label);
                form.Controls.Add(textBox);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                // The text is returned untrimmed, and the caller trims it; Cancel or closing the
                // prompt returns null.
                return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
            }
        }
    }
}
