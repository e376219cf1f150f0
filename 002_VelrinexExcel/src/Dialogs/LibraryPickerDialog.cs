/*
 * Shows a fixed-size list of library items and reports which one the user picked. Each item is
 * wrapped in a ListEntry, so the list box displays name plus category while still holding the item
 * itself. A selection handler copies the wrapped item into SelectedItem on every change, so OK,
 * Enter or a double-click all leave the current pick there for the caller.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.Core.Libraries;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Lists library items by name and category; the caller reads SelectedItem after OK.
    /// </summary>
    public class LibraryPickerDialog : Form
    {
        /// <summary>
        /// The item chosen in the list, or null.
        /// </summary>
        public LibraryItem SelectedItem { get; private set; }

        private readonly ListBox _list;

        public LibraryPickerDialog(string title, List<LibraryItem> items, string okText)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 300);
            Font = new Font("Segoe UI", 9f);

            _list = new ListBox { Location = new Point(12, 12), Size = new Size(296, 240), IntegralHeight = false };
            foreach (var item in items)
                _list.Items.Add(new ListEntry(item));
            // SelectedItem follows the list on every change. When the selection is cleared, the
            // as-cast and null-conditional set it back to null.
            _list.SelectedIndexChanged += (s, e) => SelectedItem = (_list.SelectedItem as ListEntry)?.Item;
            Controls.Add(_list);

            var ok = new Button { Text = okText, DialogResult = DialogResult.OK, Location = new Point(152, 264), Size = new Size(75, 25) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 264), Size = new Size(75, 25) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // Double-click closes with OK only when something is selected. The OK button closes
            // with OK even when nothing is chosen, so the caller can still get a null
            // SelectedItem.
            _list.DoubleClick += (s, e) => { if (SelectedItem != null) { DialogResult = DialogResult.OK; Close(); } };
        }

        private sealed class ListEntry
        {
            public readonly LibraryItem Item;
            public ListEntry(LibraryItem item) { Item = item; }
            /// <summary>
            /// Example: Name "Margin" with Category "Finance" shows as "Margin  (Finance)" with two
            /// spaces before the bracket. A null or empty category shows the name alone.
            /// </summary>
            public override string ToString() => string.IsNullOrEmpty(Item.Category) ? Item.Name : Item.Name + "  (" + Item.Category + ")";
        }
    }
}
