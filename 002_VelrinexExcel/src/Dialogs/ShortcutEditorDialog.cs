/*
 * Lets the user browse keyboard shortcuts by category, capture a new key combination, and assign
 * it, reset it or reset every shortcut through the injected ShortcutManager. The category list
 * drives the shortcut list view, and the selected row sets the command that Assign and Reset act
 * on, while the read-only capture box records modifiers and one main key while it has focus.
 * Bindings are shown as text like "Ctrl+Shift+F5" but passed to the manager in a compact form
 * where ^, + and % prefixes mark Ctrl, Shift and Alt and named keys sit in braces, such as
 * "^+{F5}"; the two Convert methods translate between them. Changes go to the manager as they are
 * made, and OK is the only path that calls SaveCustomizations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Dialogs
{
    public class ShortcutEditorDialog : Form
    {
        private ShortcutManager _shortcutManager;
        private ListBox _categoryList;
        private ListView _shortcutListView;
        private TextBox _keyCapture;
        private Button _assignButton;
        private Button _resetButton;
        private Button _resetAllButton;
        private Button _okButton;
        private Button _cancelButton;
        private Label _statusLabel;
        /// <summary>
        /// Command name of the selected row, set by the list view selection handler; null or empty
        /// makes Assign and Reset refuse with a status message.
        /// </summary>
        private string _currentlySelectedCommand;
        /// <summary>
        /// Category currently shown, set only after LoadShortcutsForCategory finds it in GetAll,
        /// and used to rebuild the list after a change.
        /// </summary>
        private string _currentlySelectedCategory;
        /// <summary>
        /// Default bindings looked up by command name in Reset; fetched at construction and again
        /// after Reset All.
        /// </summary>
        private Dictionary<string, ShortcutManager.ShortcutDefinition> _defaultShortcuts;
        /// <summary>
        /// True from the capture box gaining focus until a main key is recorded; while false,
        /// KeyDown swallows keys without recording them.
        /// </summary>
        private bool _isCapturingKeys = false;
        /// <summary>
        /// Modifier flags only accumulate during one capture and are cleared only by
        /// ResetKeyCaptureState on focus, so a modifier pressed and released before the main key
        /// still counts.
        /// </summary>
        private bool _hasCtrl = false;
        private bool _hasShift = false;
        private bool _hasAlt = false;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Empty means no main key has been captured yet, and UpdateKeyCaptureDisplay then shows
        /// only the modifiers.
        /// </summary>
        private string _capturedMainKey = "";

        public ShortcutEditorDialog(ShortcutManager shortcutManager)
        {
            _shortcutManager = shortcutManager ?? throw new ArgumentNullException(nameof(shortcutManager));
            // Defaults are read once here and kept for the lifetime of the dialog unless Reset All
            // refreshes them.
            _defaultShortcuts = _shortcutManager.GetDefaults();
            InitializeComponent();
            InitializeControls();
            // Runs last because selecting the first category fills _shortcutListView, which must
            // already exist.
            LoadCategories();
        }

        private void InitializeComponent()
        {
            this.ClientSize = new System.Drawing.Size(850, 500);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.Text = "Shortcut Manager";
            this.Font = new System.Drawing.Font("Segoe UI", 9.0f);
            this.MinimumSize = new System.Drawing.Size(700, 400);
            this.StartPosition = FormStartPosition.CenterParent;
        }

        private void InitializeControls()
        {
            // Three rows: a fill area with categories and shortcuts, a fixed 90-pixel key capture
            // strip and a 50-pixel button strip; the left column is fixed at 160 pixels and the
            // right takes the rest.
            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(10)
            };
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            mainPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 90f));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));

            var categoryLabel = new Label
            {
                Text = "Categories:",
                AutoSize = false,
                Height = 24,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.BottomLeft,
                Font = new System.Drawing.Font("Segoe UI", 9.0f, FontStyle.Bold),
                Padding = new Padding(0, 0, 0, 4)
            };

            _categoryList = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                BorderStyle = BorderStyle.Fixed3D
            };
            _categoryList.SelectedIndexChanged += CategoryList_SelectedIndexChanged;

            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill
            };
            // The Fill list is added before the Top label because docking is laid out from the
            // last-added control backwards, so the label claims its strip first and the list fills
            // what is left.
            leftPanel.Controls.Add(_categoryList);
            leftPanel.Controls.Add(categoryLabel);
            mainPanel.Controls.Add(leftPanel, 0, 0);
            mainPanel.SetRowSpan(leftPanel, 1);

            var shortcutLabel = new Label
            {
                Text = "Shortcuts:",
                AutoSize = false,
                Height = 20,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.BottomLeft
            };

            _shortcutListView = new ListView
            {
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                View = View.Details,
                BorderStyle = BorderStyle.Fixed3D,
                GridLines = true
            };
            _shortcutListView.Columns.Add("Command", 150, HorizontalAlignment.Left);
            _shortcutListView.Columns.Add("Shortcut Key", 130, HorizontalAlignment.Left);
            _shortcutListView.Columns.Add("Description", 400, HorizontalAlignment.Left);
            _shortcutListView.SelectedIndexChanged += ShortcutListView_SelectedIndexChanged;

            // Let the description column fill remaining space
            EventHandler autoSizeDesc = (s, ev) =>
            {
                // 150 and 130 are the widths of the first two columns. Example: a client width of
                // 700 gives 420 for Description; a width of 400 gives 120, below the 150 floor, so
                // the column keeps its earlier width.
                int remaining = _shortcutListView.ClientSize.Width - 150 - 130;
                if (remaining > 150)
                    _shortcutListView.Columns[2].Width = remaining;
            };
            _shortcutListView.Resize += autoSizeDesc;
            // Also run once when the form first appears so the column fits the initial size.
            this.Shown += (s, ev) => autoSizeDesc(s, ev);

            var shortcutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1
            };
            shortcutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            shortcutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            shortcutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            shortcutLabel.Dock = DockStyle.Fill;
            _shortcutListView.Dock = DockStyle.Fill;

            shortcutPanel.Controls.Add(shortcutLabel, 0, 0);
            shortcutPanel.Controls.Add(_shortcutListView, 0, 1);
            mainPanel.Controls.Add(shortcutPanel, 1, 0);

            var keyCapturePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle
            };

            var keyLabel = new Label
            {
                Text = "Press new shortcut:",
                Location = new Point(5, 5),
                AutoSize = true
            };

            _keyCapture = new TextBox
            {
                Location = new Point(120, 5),
                Width = 150,
                Height = 25,
                ReadOnly = true,
                BackColor = SystemColors.Window,
                BorderStyle = BorderStyle.Fixed3D
            };
            _keyCapture.KeyDown += KeyCapture_KeyDown;
            _keyCapture.KeyUp += KeyCapture_KeyUp;
            // Focusing the box starts a fresh capture: flags and main key are cleared and the
            // placeholder replaces the binding shown from the list selection.
            _keyCapture.GotFocus += (s, e) => 
            { 
                _keyCapture.Text = "Press key..."; 
                ResetKeyCaptureState();
                _isCapturingKeys = true; 
            };
            // Only the placeholder is cleared on leaving; a captured combination stays in the box
            // so clicking Assign, which takes focus, can still read it.
            _keyCapture.LostFocus += (s, e) => 
            { 
                _isCapturingKeys = false; 
                if (_keyCapture.Text == "Press key...") _keyCapture.Text = ""; 
            };

            _assignButton = new Button
            {
                Text = "Assign",
                Location = new Point(280, 5),
                Width = 70,
                Height = 25
            };
            _assignButton.Click += AssignButton_Click;

            _resetButton = new Button
            {
                Text = "Reset",
                Location = new Point(355, 5),
                Width = 70,
                Height = 25
            };
            _resetButton.Click += ResetButton_Click;

            _resetAllButton = new Button
            {
                Text = "Reset All",
                Location = new Point(430, 5),
                Width = 70,
                Height = 25
            };
            _resetAllButton.Click += ResetAllButton_Click;

            _statusLabel = new Label
            {
                Location = new Point(5, 35),
                Width = 490,
                Height = 50,
                AutoSize = false,
                Text = "",
                ForeColor = Color.FromArgb(192, 0, 0)
            };

            // These children use fixed Locations with no docking, so the capture row does not
            // reflow when the dialog is resized.
            keyCapturePanel.Controls.AddRange(new Control[] 
            { 
                keyLabel, _keyCapture, _assignButton, _resetButton, _resetAllButton, _statusLabel 
            });

            mainPanel.Controls.Add(keyCapturePanel, 0, 1);
            mainPanel.SetColumnSpan(keyCapturePanel, 2);

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(5)
            };

            // Anchored top-right so both buttons keep their distance from the right edge as the
            // dialog is resized.
            _okButton = new Button
            {
                Text = "OK",
                Width = 80,
                Height = 25,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(530, 5)
            };
            _okButton.Click += OkButton_Click;

            _cancelButton = new Button
            {
                Text = "Cancel",
                Width = 80,
                Height = 25,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(615, 5)
            };
            _cancelButton.Click += CancelButton_Click;

            bottomPanel.Controls.AddRange(new Control[] { _okButton, _cancelButton });

            mainPanel.Controls.Add(bottomPanel, 0, 2);
            mainPanel.SetColumnSpan(bottomPanel, 2);

            this.Controls.Add(mainPanel);
        }

        private void LoadCategories()
        {
            try
            {
                // Categories are the keys of GetAll sorted with the default string comparer;
                // binding them as DataSource makes SelectedItem the category string that
                // CategoryList_SelectedIndexChanged pattern-matches.
                var categories = _shortcutManager.GetAll().Keys
                    .OrderBy(c => c)
                    .ToList();
                _categoryList.DataSource = categories;
                // Selecting the first category lets its handler fill the shortcut list; with no
                // categories the list view stays empty.
                if (categories.Count > 0)
                    _categoryList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading categories: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadShortcutsForCategory(string category)
        {
            try
            {
                // The list is cleared before the guards, so a null, empty or unknown category
                // leaves it empty while the category field keeps its old value.
                _shortcutListView.Items.Clear();
                if (string.IsNullOrEmpty(category)) return;

                var allShortcuts = _shortcutManager.GetAll();
                if (!allShortcuts.ContainsKey(category)) return;

                foreach (var shortcut in allShortcuts[category].OrderBy(s => s.Command))
                {
                    var item = new ListViewItem(shortcut.Command);
                    item.SubItems.Add(ConvertKeyBindingForDisplay(shortcut.Keys));
                    item.SubItems.Add(shortcut.Description);
                    // The Tag carries the definition so the selection handler reads Command and
                    // Keys directly instead of parsing the row text.
                    item.Tag = shortcut;
                    _shortcutListView.Items.Add(item);
                }

                _currentlySelectedCategory = category;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading shortcuts: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CategoryList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, so the pattern skips reloading; each
            // category change also clears the capture box.
            if (_categoryList.SelectedItem is string category)
            {
                LoadShortcutsForCategory(category);
                ClearKeyCapture();
            }
        }

        private void ShortcutListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            ClearStatus();
            if (_shortcutListView.SelectedItems.Count > 0)
            {
                var item = _shortcutListView.SelectedItems[0];
                // Showing the current binding here means Assign, if pressed without a new capture,
                // sends the existing binding back unchanged.
                if (item.Tag is ShortcutManager.ShortcutDefinition shortcut)
                {
                    _currentlySelectedCommand = shortcut.Command;
                    _keyCapture.Text = ConvertKeyBindingForDisplay(shortcut.Keys);
                }
            }
            else
            {
                // With no row selected the command is cleared, which makes Assign and Reset
                // refuse.
                _currentlySelectedCommand = null;
                ClearKeyCapture();
            }
        }

        private void KeyCapture_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled and SuppressKeyPress are set before the capture check so no key edits the
            // box even after capture has stopped.
            e.Handled = true;
            e.SuppressKeyPress = true;

            if (!_isCapturingKeys) return;

            // Track modifier keys pressed but don't finalize yet
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.LControlKey || e.KeyCode == Keys.RControlKey)
            {
                _hasCtrl = true;
                UpdateKeyCaptureDisplay();
                return;
            }
            if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.LShiftKey || e.KeyCode == Keys.RShiftKey)
            {
                _hasShift = true;
                UpdateKeyCaptureDisplay();
                return;
            }
            if (e.KeyCode == Keys.Menu || e.KeyCode == Keys.LMenu || e.KeyCode == Keys.RMenu)
            {
                _hasAlt = true;
                UpdateKeyCaptureDisplay();
                return;
            }

            // Main key pressed - update modifiers from e state as well
            _hasCtrl = _hasCtrl || e.Control;
            _hasShift = _hasShift || e.Shift;
            _hasAlt = _hasAlt || e.Alt;

            // Main key pressed
            string key = GetKeyName(e.KeyCode);
            // Example: holding Ctrl and Shift then pressing F5 sets both flags through the
            // modifier branches, then records "F5", shows "Ctrl+Shift+F5" and ends capture; later
            // keys are ignored until the box is focused again.
            if (!string.IsNullOrEmpty(key) && key != "ControlKey" && key != "ShiftKey" && key != "Menu")
            {
                _capturedMainKey = key;
                UpdateKeyCaptureDisplay();
                // Stop capturing after main key is pressed
                _isCapturingKeys = false;
            }
        }

        private void KeyCapture_KeyUp(object sender, KeyEventArgs e)
        {
            // KeyUp only marks the event handled and leaves the modifier flags alone, so releasing
            // a modifier does not remove it from the capture.
            e.Handled = true;
        }

        private void ResetKeyCaptureState()
        {
            _hasCtrl = false;
            _hasShift = false;
            _hasAlt = false;
            _capturedMainKey = "";
        }

        private void UpdateKeyCaptureDisplay()
        {
            var parts = new List<string>();
            if (_hasCtrl) parts.Add("Ctrl");
            if (_hasShift) parts.Add("Shift");
            if (_hasAlt) parts.Add("Alt");
            if (!string.IsNullOrEmpty(_capturedMainKey)) parts.Add(_capturedMainKey);
            
            // Modifiers always appear in Ctrl, Shift, Alt order whatever the press order, the same
            // order ConvertKeyBindingForDisplay uses, so both give identical text for one binding.
            _keyCapture.Text = parts.Count > 0 ? string.Join("+", parts) : "Press key...";
        }

        private void AssignButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentlySelectedCommand))
            {
                ClearStatus();
                _statusLabel.Text = "Please select a shortcut first.";
                return;
            }

            string displayKeys = _keyCapture.Text;
            // The placeholder check covers a box that still has focus; the empty check covers a
            // box cleared by LostFocus or by a category change.
            if (string.IsNullOrEmpty(displayKeys) || displayKeys == "Press key...")
            {
                ClearStatus();
                _statusLabel.Text = "Please enter a valid key combination.";
                return;
            }

            // Example: "Ctrl+Shift+F5" becomes "^+{F5}", and that exact string is compared with
            // every other command's stored Keys.
            string onKeyFormat = ConvertDisplayKeyBindingToOnKey(displayKeys);
            var conflict = CheckForConflict(onKeyFormat, _currentlySelectedCommand);
            // A conflict only turns the status into an orange warning; the assignment below still
            // goes ahead.
            if (conflict != null)
            {
                ClearStatus();
                _statusLabel.ForeColor = Color.FromArgb(255, 165, 0);
                _statusLabel.Text = $"Warning: '{displayKeys}' already assigned to '{conflict.Command}'. Reassigning...";
            }
            else
            {
                ClearStatus();
                _statusLabel.ForeColor = Color.FromArgb(0, 128, 0);
                _statusLabel.Text = $"Shortcut assigned successfully.";
            }

            // The status is set before the update, so a thrown exception replaces it with the red
            // error text.
            try
            {
                _shortcutManager.UpdateShortcut(_currentlySelectedCommand, onKeyFormat);
                // The category's rows are rebuilt from GetAll so they show the stored binding,
                // then the edited row is found by its Command text and reselected, which re-runs
                // the selection handler.
                if (_shortcutManager.GetAll().ContainsKey(_currentlySelectedCategory))
                {
                    LoadShortcutsForCategory(_currentlySelectedCategory);
                    foreach (ListViewItem item in _shortcutListView.Items)
                    {
                        if (item.Text == _currentlySelectedCommand)
                        {
                            item.Selected = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClearStatus();
                _statusLabel.ForeColor = Color.FromArgb(192, 0, 0);
                _statusLabel.Text = $"Error: {ex.Message}";
            }
        }

        private void ResetButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentlySelectedCommand))
            {
                ClearStatus();
                _statusLabel.Text = "Please select a shortcut first.";
                return;
            }

            // Defaults are keyed by command name; a command without a default entry is left
            // unchanged.
            if (!_defaultShortcuts.ContainsKey(_currentlySelectedCommand))
            {
                ClearStatus();
                _statusLabel.Text = "Default shortcut not found.";
                return;
            }

            var defaultShortcut = _defaultShortcuts[_currentlySelectedCommand];

            try
            {
                // The default Keys string is already in the stored format, so it goes to
                // UpdateShortcut without conversion and without a conflict check.
                _shortcutManager.UpdateShortcut(_currentlySelectedCommand, defaultShortcut.Keys);
                ClearStatus();
                _statusLabel.ForeColor = Color.FromArgb(0, 128, 0);
                _statusLabel.Text = "Shortcut reset to default.";
                // Rebuilt and reselected as in Assign so the row and capture box show the restored
                // binding.
                LoadShortcutsForCategory(_currentlySelectedCategory);
                foreach (ListViewItem item in _shortcutListView.Items)
                {
                    if (item.Text == _currentlySelectedCommand)
                    {
                        item.Selected = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ClearStatus();
                _statusLabel.ForeColor = Color.FromArgb(192, 0, 0);
                _statusLabel.Text = $"Error: {ex.Message}";
            }
        }

        private void ResetAllButton_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Reset all shortcuts to their default values?\n\nThis cannot be undone.",
                "Reset All Shortcuts",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (result == DialogResult.Yes)
            {
                try
                {
                    // Defaults are fetched again after ResetAll so later single resets use the
                    // manager's current set; LoadCategories then rebinds the category list and
                    // reloads the shortcuts shown.
                    _shortcutManager.ResetAll();
                    _defaultShortcuts = _shortcutManager.GetDefaults();
                    ClearStatus();
                    _statusLabel.ForeColor = Color.FromArgb(0, 128, 0);
                    _statusLabel.Text = "All shortcuts reset to defaults.";
                    LoadCategories();
                }
                catch (Exception ex)
                {
                    ClearStatus();
                    _statusLabel.ForeColor = Color.FromArgb(192, 0, 0);
                    _statusLabel.Text = $"Error: {ex.Message}";
                }
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog closes with OK only if saving succeeds; on an exception the message
                // is shown and the dialog stays open.
                _shortcutManager.SaveCustomizations();
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving customizations: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Cancel does not call SaveCustomizations, and UpdateShortcut calls already made are
            // not undone here.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Turns a KeyCode into the main-key name used in display text; the named keys returned
        /// here match the names ConvertDisplayKeyBindingToOnKey maps into braces.
        /// </summary>
        private string GetKeyName(Keys key)
        {
            switch (key)
            {
                case Keys.F1: return "F1";
                case Keys.F2: return "F2";
                case Keys.F3: return "F3";
                case Keys.F4: return "F4";
                case Keys.F5: return "F5";
                case Keys.F6: return "F6";
                case Keys.F7: return "F7";
                case Keys.F8: return "F8";
                case Keys.F9: return "F9";
                case Keys.F10: return "F10";
                case Keys.F11: return "F11";
                case Keys.F12: return "F12";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.PageUp: return "PageUp";
                case Keys.PageDown: return "PageDown";
                case Keys.Insert: return "Insert";
                case Keys.Delete: return "Delete";
                case Keys.Left: return "Left";
                case Keys.Right: return "Right";
                case Keys.Up: return "Up";
                case Keys.Down: return "Down";
                case Keys.OemSemicolon: return ";";
                case Keys.OemQuotes: return "'";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemMinus: return "-";
                case Keys.Oemplus: return "+";
                case Keys.OemQuestion: return "/";
                case Keys.OemBackslash: return "\\";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemCloseBrackets: return "]";
                case Keys.Space: return "Space";
                default:
                    // Keys.A to Keys.Z share their letter's character code, so the cast gives 'A'
                    // to 'Z'.
                    if (key >= Keys.A && key <= Keys.Z)
                        return ((char)key).ToString().ToUpper();
                    // Keys.D0 to Keys.D9 are codes 48 to 57, the same as '0' to '9'; Keys.D7 (55)
                    // gives 55 - 48 + 48 = 55, the character '7'.
                    if (key >= Keys.D0 && key <= Keys.D9)
                        return ((char)((int)key - (int)Keys.D0 + 48)).ToString();
                    // Any other key falls back to its enum name, for example "NumPad5", which
                    // ConvertDisplayKeyBindingToOnKey later appends unchanged.
                    return key.ToString();
            }
        }

        /// <summary>
        /// Leading ^, + and % prefixes become flags in any order and the rest is the main key.
        /// Example: "%^{PGDN}" sets Alt and Ctrl, maps "{PGDN}" to "PageDown" and returns
        /// "Ctrl+Alt+PageDown".
        /// </summary>
        private string ConvertKeyBindingForDisplay(string keys)
        {
            // An empty binding shows as a blank cell.
            if (string.IsNullOrEmpty(keys)) return "";

            bool hasCtrl = false;
            bool hasShift = false;
            bool hasAlt = false;
            int index = 0;

            while (index < keys.Length && (keys[index] == '^' || keys[index] == '+' || keys[index] == '%'))
            {
                if (keys[index] == '^') hasCtrl = true;
                else if (keys[index] == '+') hasShift = true;
                else if (keys[index] == '%') hasAlt = true;
                index++;
            }

            string mainKey = keys.Substring(index);

            // Braced names are matched case-insensitively, so "{pgdn}" also maps; braced names not
            // listed, such as "{ENTER}", keep their braces.
            switch (mainKey.ToUpperInvariant())
            {
                case "{LEFT}": mainKey = "Left"; break;
                case "{RIGHT}": mainKey = "Right"; break;
                case "{DOWN}": mainKey = "Down"; break;
                case "{UP}": mainKey = "Up"; break;
                case "{HOME}": mainKey = "Home"; break;
                case "{END}": mainKey = "End"; break;
                case "{PGUP}": mainKey = "PageUp"; break;
                case "{PGDN}": mainKey = "PageDown"; break;
                case "{INSERT}": mainKey = "Insert"; break;
                case "{DELETE}": mainKey = "Delete"; break;
                case "{F1}": mainKey = "F1"; break;
                case "{F2}": mainKey = "F2"; break;
                case "{F3}": mainKey = "F3"; break;
                case "{F4}": mainKey = "F4"; break;
                case "{F5}": mainKey = "F5"; break;
                case "{F6}": mainKey = "F6"; break;
                case "{F7}": mainKey = "F7"; break;
                case "{F8}": mainKey = "F8"; break;
                case "{F9}": mainKey = "F9"; break;
                case "{F10}": mainKey = "F10"; break;
                case "{F11}": mainKey = "F11"; break;
                case "{F12}": mainKey = "F12"; break;
                case "{[}": mainKey = "["; break;
                case "{]}": mainKey = "]"; break;
                case "{\\}": mainKey = "\\"; break;
                default:
                    // A single character is uppercased, so "^c" displays as "Ctrl+C".
                    if (mainKey.Length == 1)
                        mainKey = mainKey.ToUpperInvariant();
                    break;
            }

            var result = new List<string>();
            if (hasCtrl) result.Add("Ctrl");
            if (hasShift) result.Add("Shift");
            if (hasAlt) result.Add("Alt");
            // A binding made only of prefixes, such as "^", yields just "Ctrl".
            if (!string.IsNullOrEmpty(mainKey)) result.Add(mainKey);

            return string.Join("+", result);
        }

        /// <summary>
        /// Reverses ConvertKeyBindingForDisplay, building the stored format from display text;
        /// "Ctrl+Shift+F5" becomes "^+{F5}".
        /// </summary>
        private string ConvertDisplayKeyBindingToOnKey(string display)
        {
            if (string.IsNullOrEmpty(display)) return "";

            // Empty entries are dropped and each part is trimmed, so "Ctrl + A" parses as Ctrl and
            // "A".
            string[] parts = display.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            bool hasCtrl = false;
            bool hasShift = false;
            bool hasAlt = false;
            string mainKey = "";

            foreach (var p in parts)
            {
                var trimmed = p.Trim();
                // Any part that is not a modifier name becomes the main key, and with several the
                // last wins: "Ctrl+X+Y" gives "^Y".
                if (trimmed == "Ctrl") hasCtrl = true;
                else if (trimmed == "Shift") hasShift = true;
                else if (trimmed == "Alt") hasAlt = true;
                else mainKey = trimmed;
            }

            string result = "";
            // Prefixes are written in the fixed order ^, +, %, which ConvertKeyBindingForDisplay
            // reads back in any order.
            if (hasCtrl) result += "^";
            if (hasShift) result += "+";
            if (hasAlt) result += "%";

            switch (mainKey)
            {
                case "F1": result += "{F1}"; break;
                case "F2": result += "{F2}"; break;
                case "F3": result += "{F3}"; break;
                case "F4": result += "{F4}"; break;
                case "F5": result += "{F5}"; break;
                case "F6": result += "{F6}"; break;
                case "F7": result += "{F7}"; break;
                case "F8": result += "{F8}"; break;
                case "F9": result += "{F9}"; break;
                case "F10": result += "{F10}"; break;
                case "F11": result += "{F11}"; break;
                case "F12": result += "{F12}"; break;
                case "Home": result += "{HOME}"; break;
                case "End": result += "{END}"; break;
                case "PageUp": result += "{PGUP}"; break;
                case "PageDown": result += "{PGDN}"; break;
                case "Insert": result += "{INSERT}"; break;
                case "Delete": result += "{DELETE}"; break;
                case "Left": result += "{LEFT}"; break;
                case "Right": result += "{RIGHT}"; break;
                case "Up": result += "{UP}"; break;
                case "Down": result += "{DOWN}"; break;
                case "[": result += "{[}"; break;
                case "]": result += "{]}"; break;
                case "\\": result += "{\\}"; break;
                // Other names, including letters, digits and punctuation, are appended unchanged,
                // so "Ctrl+C" becomes "^C".
                default: result += mainKey; break;
            }

            return result;
        }

        /// <summary>
        /// Scans every category for a different command whose stored Keys equals the given string
        /// exactly; the ordinal, case-sensitive compare treats "^a" and "^A" as different. Skipping
        /// commandName means giving a command its own binding is no conflict. Returns the first
        /// match, or null.
        /// </summary>
        private ShortcutManager.ShortcutDefinition CheckForConflict(string keyBinding, string commandName)
        {
            var all = _shortcutManager.GetAll();
            foreach (var category in all.Values)
            {
                foreach (var shortcut in category)
                {
                    if (shortcut.Command != commandName && shortcut.Keys == keyBinding)
                        return shortcut;
                }
            }
            return null;
        }

        private void ClearKeyCapture()
        {
            _keyCapture.Text = "";
        }

        private void ClearStatus()
        {
            // Only the text is cleared and ForeColor keeps its last value, which is why the
            // success, warning and error branches set a colour after calling this.
            _statusLabel.Text = "";
        }

        protected override void Dispose(bool disposing)
        {
            // base.Dispose also disposes the controls added to the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
