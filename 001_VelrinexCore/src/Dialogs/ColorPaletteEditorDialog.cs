/*
 * Edits named color palettes held by a ColorPaletteManager in a modal WinForms dialog. A combo box
 * picks the palette, a details list view shows its entries with an owner-drawn swatch, and button
 * handlers add, edit, reorder, import, clear or delete entries and create, rename or delete
 * palettes. Each handler looks the palette up again by _currentPaletteName, changes its Colors
 * list, then calls RefreshColorList to rebuild the rows from that list. The _isLoading flag mutes
 * the combo box handler while code repopulates it, so those paths set _currentPaletteName
 * themselves. Changes are written out only by SaveActivePalette, called from Apply, OK and the
 * FormClosing handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Velrinex.Core.ColorPalette;

namespace Velrinex.Core.Dialogs
{
    /// <summary>
    /// Dialog form for managing color palettes
    /// </summary>
    public class ColorPaletteEditorDialog : Form
    {
        /// <summary>
        /// Stored in a NamedColor's Color field in place of a hex code to mean no fill. Every check
        /// compares it ignoring case, and the preview column draws it as a white box with a red
        /// diagonal.
        /// </summary>
        private const string NoFillSentinel = "NOFILL";
        /// <summary>
        /// Never null because the constructor rejects null. Handlers ask it for the palette again
        /// by name each time instead of keeping the palette object.
        /// </summary>
        private readonly ColorPaletteManager _paletteManager;
        /// <summary>
        /// Name of the palette that all edits target. It starts as the manager's ActivePalette and
        /// follows the combo box selection. It becomes null when a delete leaves the combo box with
        /// no selection, which makes the editing handlers return early.
        /// </summary>
        private string _currentPaletteName;
        /// <summary>
        /// True while code fills or reselects the combo box, so
        /// PaletteComboBox_SelectedIndexChanged ignores those changes. It is set and cleared around
        /// each repopulation in Load, new, delete and rename.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Optional supplier of colors for the import button. When it is null, the import handler
        /// only shows a message.
        /// </summary>
        private readonly Func<List<NamedColor>> _importColorsCallback;

        // Control declarations
        private ComboBox paletteComboBox;
        private Button newPaletteButton;
        private Button deletePaletteButton;
        private Button renamePaletteButton;
        private ListView colorListView;
        private Button addColorButton;
        private Button addNoFillButton;
        private Button editColorButton;
        private Button deleteColorButton;
        private Button moveUpButton;
        private Button moveDownButton;
        private Button importExcelButton;
        private Button clearPaletteButton;
        private Button okButton;
        private Button cancelButton;
        private Button applyButton;

        /// <summary>
        /// Builds the dialog without an import source, so Import Excel Colors only reports that
        /// nothing is available.
        /// </summary>
        public ColorPaletteEditorDialog(ColorPaletteManager paletteManager)
            : this(paletteManager, null)
        {
        }

        public ColorPaletteEditorDialog(ColorPaletteManager paletteManager, Func<List<NamedColor>> importColorsCallback)
        {
            // Checked first because Load and every handler call the manager without their own null
            // check.
            if (paletteManager == null)
                throw new ArgumentNullException(nameof(paletteManager));

            _paletteManager = paletteManager;
            _importColorsCallback = importColorsCallback;
            // Captured before the controls exist. Load uses it to preselect the matching combo box
            // entry.
            _currentPaletteName = paletteManager.ActivePalette;
            _isLoading = false;

            // Controls are created first, then the font is set, then Load is hooked. Palette data
            // is read only when Load fires, not here.
            InitializeComponent();
            ConfigureFont();
            ConfigureLayout();

            // Autosave on close — ensures palette changes persist even if user closes with X button
            FormClosing += (s, e) =>
            {
                // Closing through the Cancel button, or through Escape via CancelButton, sets
                // DialogResult to Cancel and skips the save. After OK, SaveActivePalette has
                // already run in OkButton_Click and runs again here.
                if (DialogResult != DialogResult.Cancel)
                {
                    // Errors are swallowed so a failing save cannot stop the form from closing.
                    // Unlike OK and Apply, no message is shown.
                    try { SaveActivePalette(); } catch { }
                }
            };
        }

        /// <summary>
        /// Builds a one-column, four-row table: a fixed 32-pixel palette row, a list view row that
        /// takes all leftover height, and two fixed 40-pixel button rows. The helpers it calls also
        /// assign the control fields the handlers use.
        /// </summary>
        private void InitializeComponent()
        {
            // Form properties
            this.Text = "Color Palette Manager";
            this.Size = new System.Drawing.Size(600, 500);
            this.MinimumSize = new System.Drawing.Size(500, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.MaximizeBox = true;
            this.MinimizeBox = false;

            // Main layout container
            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                ColumnCount = 1,
                RowCount = 4,
                AutoSize = false
            };
            
            // Row styles
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); // Palette selection
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // List view (flexible)
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // Action buttons
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); // OK/Cancel buttons

            // Row 0: Palette Selection
            var paletteSelectionPanel = CreatePaletteRow();
            mainLayout.Controls.Add(paletteSelectionPanel, 0, 0);

            // Row 1: Color List View
            colorListView = CreateColorListView();
            mainLayout.Controls.Add(colorListView, 0, 1);

            // Row 2: Action Buttons
            var actionButtonsPanel = CreateActionButtonsRow();
            mainLayout.Controls.Add(actionButtonsPanel, 0, 2);

            // Row 3: OK/Cancel Buttons
            var bottomButtonsPanel = CreateBottomButtonsRow();
            mainLayout.Controls.Add(bottomButtonsPanel, 0, 3);

            this.Controls.Add(mainLayout);
        }

        /// <summary>
        /// Sets 9-point Segoe UI on the form and scales by font, so child controls that keep the
        /// default font inherit it.
        /// </summary>
        private void ConfigureFont()
        {
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        /// <summary>
        /// Loading is deferred to the Load event so the combo box and list view exist before the
        /// manager is read.
        /// </summary>
        private void ConfigureLayout()
        {
            // Set form load event for initial data
            this.Load += ColorPaletteEditorDialog_Load;
        }

        /// <summary>
        /// Lays out a label, the combo box and three buttons at fixed pixel offsets. Each button
        /// starts 76 pixels after the previous one, its 70-pixel width plus a 6-pixel gap, so New
        /// sits at 260, Delete at 336 and Rename at 412.
        /// </summary>
        private Panel CreatePaletteRow()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Height = 32 };

            // Palette label
            var label = new Label
            {
                Text = "Active Palette:",
                AutoSize = true,
                Location = new System.Drawing.Point(0, 6),
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            panel.Controls.Add(label);

            // Palette combobox
            paletteComboBox = new ComboBox
            {
                Location = new System.Drawing.Point(100, 4),
                Width = 150,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            // Fires both on user picks and on code changes; the handler skips the latter through
            // _isLoading. The DropDownList style above limits choices to the names that were added
            // from GetPaletteNames.
            paletteComboBox.SelectedIndexChanged += PaletteComboBox_SelectedIndexChanged;
            panel.Controls.Add(paletteComboBox);

            // New Palette button
            int x = 260;
            newPaletteButton = new Button
            {
                Text = "New...",
                Location = new System.Drawing.Point(x, 4),
                Width = 70,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            newPaletteButton.Click += NewPaletteButton_Click;
            panel.Controls.Add(newPaletteButton);

            x += 76;
            // Delete Palette button
            deletePaletteButton = new Button
            {
                Text = "Delete",
                Location = new System.Drawing.Point(x, 4),
                Width = 70,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            deletePaletteButton.Click += DeletePaletteButton_Click;
            panel.Controls.Add(deletePaletteButton);

            x += 76;
            // Rename Palette button
            renamePaletteButton = new Button
            {
                Text = "Rename",
                Location = new System.Drawing.Point(x, 4),
                Width = 70,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            renamePaletteButton.Click += RenamePaletteButton_Click;
            panel.Controls.Add(renamePaletteButton);

            return panel;
        }

        /// <summary>
        /// Details view with five columns: 1-based position, name, stored color text, decimal RGB
        /// and an owner-drawn preview. FullRowSelect lets a click anywhere on a row select it for
        /// edit, delete and move.
        /// </summary>
        private ListView CreateColorListView()
        {
            var listView = new ListView();
            listView.Dock = DockStyle.Fill;
            listView.View = View.Details;
            listView.FullRowSelect = true;
            listView.GridLines = true;
            listView.OwnerDraw = true;
            listView.BorderStyle = BorderStyle.Fixed3D;
            listView.Margin = new Padding(0, 4, 0, 4);

            // Add columns
            listView.Columns.Add("#", 40, HorizontalAlignment.Center);
            listView.Columns.Add("Name", 150, HorizontalAlignment.Left);
            listView.Columns.Add("Color", 80, HorizontalAlignment.Left);
            listView.Columns.Add("RGB", 100, HorizontalAlignment.Left);
            // Preview is column index 4, the index ColorListView_DrawSubItem checks. Inserting a
            // column before it means changing that check too.
            listView.Columns.Add("Preview", 60, HorizontalAlignment.Center);

            // Set owner draw for color column
            listView.OwnerDraw = true;
            // With OwnerDraw on, headers and sub-items are drawn through these handlers. Both keep
            // default drawing, and only the preview cell gets extra painting.
            listView.DrawColumnHeader += ColorListView_DrawColumnHeader;
            listView.DrawSubItem += ColorListView_DrawSubItem;
            // Double-click opens the same color picker as the Edit Color button.
            listView.DoubleClick += ColorListView_DoubleClick;

            return listView;
        }

        /// <summary>
        /// Places eight buttons and a separator left to right at fixed offsets. x advances by each
        /// button's width plus 6 pixels, so Add Color is at 0, No Fill at 86 and Edit Color at 152.
        /// After the 2-pixel separator it advances by only 8.
        /// </summary>
        private Panel CreateActionButtonsRow()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Height = 40 };

            int x = 0;
            // Add Color button
            addColorButton = new Button
            {
                Text = "Add Color",
                Location = new System.Drawing.Point(x, 8),
                Width = 80,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            addColorButton.Click += AddColorButton_Click;
            panel.Controls.Add(addColorButton);

            x += 86;
            // Add No Fill button
            addNoFillButton = new Button
            {
                Text = "No Fill",
                Location = new System.Drawing.Point(x, 8),
                Width = 60,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            addNoFillButton.Click += AddNoFillButton_Click;
            panel.Controls.Add(addNoFillButton);

            x += 66;
            // Edit Color button
            editColorButton = new Button
            {
                Text = "Edit Color...",
                Location = new System.Drawing.Point(x, 8),
                Width = 80,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            editColorButton.Click += EditColorButton_Click;
            panel.Controls.Add(editColorButton);

            x += 86;
            // Delete Color button
            deleteColorButton = new Button
            {
                Text = "Delete Color",
                Location = new System.Drawing.Point(x, 8),
                Width = 80,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            deleteColorButton.Click += DeleteColorButton_Click;
            panel.Controls.Add(deleteColorButton);

            x += 86;
            // Move Up button
            moveUpButton = new Button
            {
                Text = "Move Up",
                Location = new System.Drawing.Point(x, 8),
                Width = 80,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            moveUpButton.Click += MoveUpButton_Click;
            panel.Controls.Add(moveUpButton);

            x += 86;
            // Move Down button
            moveDownButton = new Button
            {
                Text = "Move Down",
                Location = new System.Drawing.Point(x, 8),
                Width = 80,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            moveDownButton.Click += MoveDownButton_Click;
            panel.Controls.Add(moveDownButton);

            x += 86;
            // Separator
            var separator = new Label
            {
                Location = new System.Drawing.Point(x, 8),
                Width = 2,
                Height = 24,
                BorderStyle = BorderStyle.Fixed3D,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            panel.Controls.Add(separator);

            x += 8;
            // Import from Excel button
            importExcelButton = new Button
            {
                Text = "Import Excel Colors",
                Location = new System.Drawing.Point(x, 8),
                Width = 120,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            importExcelButton.Click += ImportExcelButton_Click;
            panel.Controls.Add(importExcelButton);

            x += 126;
            // Clear Palette button
            clearPaletteButton = new Button
            {
                Text = "Clear Palette",
                Location = new System.Drawing.Point(x, 8),
                Width = 100,
                Height = 24,
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            clearPaletteButton.Click += ClearPaletteButton_Click;
            panel.Controls.Add(clearPaletteButton);

            return panel;
        }

        /// <summary>
        /// The right-docked flow panel keeps Apply, OK and Cancel together at the right edge, in
        /// that order, as the form is resized.
        /// </summary>
        private Panel CreateBottomButtonsRow()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Height = 40 };

            // Create a flow layout panel for right-aligned buttons
            var flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 4, 0, 0)
            };

            // Apply button
            applyButton = new Button
            {
                Text = "Apply",
                Width = 70,
                Height = 24,
                Margin = new Padding(3, 4, 3, 0)
            };
            applyButton.Click += ApplyButton_Click;
            flowPanel.Controls.Add(applyButton);

            // OK button
            okButton = new Button
            {
                Text = "OK",
                Width = 70,
                Height = 24,
                Margin = new Padding(3, 4, 3, 0)
            };
            okButton.Click += OkButton_Click;
            flowPanel.Controls.Add(okButton);

            // Cancel button
            cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Width = 70,
                Height = 24,
                Margin = new Padding(3, 4, 3, 0)
            };
            // Cancel has no Click handler. Its DialogResult of Cancel closes the modal dialog and
            // makes the FormClosing handler skip saving.
            flowPanel.Controls.Add(cancelButton);

            panel.Controls.Add(flowPanel);

            // Set form default buttons
            this.AcceptButton = okButton;
            // Enter triggers OkButton_Click, which saves and closes; Escape acts as the Cancel
            // button.
            this.CancelButton = cancelButton;

            return panel;
        }

        /// <summary>
        /// Fills the combo box with palette names under _isLoading and preselects the remembered
        /// palette or else the first. It then calls RefreshColorList itself, because the suppressed
        /// SelectedIndexChanged handler will not. A failure is reported in a message box.
        /// </summary>
        private void ColorPaletteEditorDialog_Load(object sender, EventArgs e)
        {
            try
            {
                _isLoading = true;

                // Load available palettes
                var paletteNames = _paletteManager.GetPaletteNames();
                // Clearing and re-adding items can change the selection; _isLoading keeps those
                // changes from reaching the handler.
                paletteComboBox.Items.Clear();
                foreach (var name in paletteNames)
                {
                    paletteComboBox.Items.Add(name);
                }

                // Select current palette
                if (!string.IsNullOrEmpty(_currentPaletteName) && 
                    paletteComboBox.Items.Contains(_currentPaletteName))
                {
                    // The stored name must match an item exactly to be selected here.
                    paletteComboBox.SelectedItem = _currentPaletteName;
                }
                else if (paletteComboBox.Items.Count > 0)
                {
                    paletteComboBox.SelectedIndex = 0;
                }

                // Refresh color list
                RefreshColorList();

                _isLoading = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading palettes: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Switches the edited palette when the user picks another one. Code-driven changes during
        /// _isLoading are ignored, and a selection that is not a string leaves the current name
        /// unchanged.
        /// </summary>
        private void PaletteComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_isLoading)
                return;

            if (paletteComboBox.SelectedItem is string paletteName)
            {
                _currentPaletteName = paletteName;
                RefreshColorList();
            }
        }

        /// <summary>
        /// Rebuilds every row from the current palette's Colors list, in list order, so a row's
        /// Index equals its entry's position in the list; the move handlers rely on this. An empty
        /// name, an unknown palette or a null Colors list leaves the view empty.
        /// </summary>
        private void RefreshColorList()
        {
            try
            {
                colorListView.Items.Clear();

                if (string.IsNullOrEmpty(_currentPaletteName))
                    return;

                var palette = _paletteManager.GetPalette(_currentPaletteName);
                if (palette?.Colors == null)
                    return;

                int index = 0;
                foreach (var namedColor in palette.Colors)
                {
                    // No Fill is recognized by the sentinel, ignoring case. It gets a text label
                    // and the dash placeholder instead of RGB values.
                    bool isNoFill = namedColor.Color != null &&
                        namedColor.Color.Equals(NoFillSentinel, StringComparison.OrdinalIgnoreCase);

                    // Stays the dash unless the color parses. For example, "#1F4E79" parses to 31,
                    // 78, 121, while text that is not six characters after the '#' parses to black
                    // and shows 0, 0, 0.
                    string colorCode = "—";
                    // A null color shows as "#000000", matching the black ParseColor returns for
                    // null.
                    string displayColor = isNoFill ? "(No Fill)" : (namedColor.Color ?? "#000000");
                    if (!isNoFill && !string.IsNullOrEmpty(namedColor.Color))
                    {
                        try
                        {
                            // Non-hex characters make Convert.ToInt32 throw inside ParseColor. The
                            // catch below keeps the dash so one bad entry does not stop the rest
                            // of the list from loading.
                            var color = ParseColor(namedColor.Color);
                            colorCode = $"{color.R}, {color.G}, {color.B}";
                        }
                        catch
                        {
                            // Invalid color format, keep the placeholder
                        }
                    }

                    // Sub-items follow the column order, and the position is 1-based. The preview
                    // text is empty because ColorListView_DrawSubItem paints that cell.
                    var item = new ListViewItem(new string[]
                    {
                        (index + 1).ToString(),
                        namedColor.Name ?? "Unnamed",
                        displayColor,
                        colorCode,
                        ""
                    });

                    // Drawing, edit and delete read the entry back from Tag. Edit and delete then
                    // find it in the palette by Name.
                    item.Tag = namedColor;
                    colorListView.Items.Add(item);
                    index++;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error refreshing color list: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Headers have no custom look; the handler only turns default drawing on, since OwnerDraw
        /// is set.
        /// </summary>
        private void ColorListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // Use default drawing for column headers
            e.DrawDefault = true;
        }

        /// <summary>
        /// Paints a swatch for the preview column only, from the NamedColor in the row's Tag. All
        /// other cells use default drawing.
        /// </summary>
        private void ColorListView_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Use default drawing for most columns
            e.DrawDefault = true;
            
            // Special drawing for color preview column
            if (e.ColumnIndex == 4)
            {
                var namedColor = e.Item.Tag as NamedColor;
                if (namedColor != null)
                {
                    try
                    {
                        var rect = e.Bounds;
                        // Shrinks the cell by 2 pixels on every side, so a 60 by 17 cell yields a
                        // 56 by 13 swatch inside the grid lines.
                        rect.Inflate(-2, -2);

                        if (namedColor.Color != null &&
                            namedColor.Color.Equals(NoFillSentinel, StringComparison.OrdinalIgnoreCase))
                        {
                            // No Fill draws a white box crossed by a red line from bottom-left to
                            // top-right.
                            e.Graphics.FillRectangle(Brushes.White, rect);
                            e.Graphics.DrawRectangle(Pens.Black, rect);
                            using (var p = new Pen(Color.Red, 1.5f))
                                e.Graphics.DrawLine(p, rect.Left, rect.Bottom, rect.Right, rect.Top);
                        }
                        else
                        {
                            // ParseColor gives black for null or wrong-length text and throws on
                            // non-hex text, which drops into the catch.
                            using (var brush = new SolidBrush(ParseColor(namedColor.Color)))
                                e.Graphics.FillRectangle(brush, rect);
                            e.Graphics.DrawRectangle(Pens.Black, rect);
                        }
                    }
                    catch
                    {
                        // Any drawing or parse failure paints the whole cell light gray, not just
                        // the shrunk rectangle.
                        e.Graphics.FillRectangle(Brushes.LightGray, e.Bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only when a row is selected. EditColorButton_Click ignores its sender and event
        /// arguments, so nulls are passed.
        /// </summary>
        private void ColorListView_DoubleClick(object sender, EventArgs e)
        {
            if (colorListView.SelectedItems.Count > 0)
            {
                EditColorButton_Click(null, null);
            }
        }

        /// <summary>
        /// Asks for a name and refuses one that GetPalette already finds. It then creates the
        /// palette, refills the combo box under _isLoading, and selects and shows the new, empty
        /// palette. Cancel or a blank name returns before any change.
        /// </summary>
        private void NewPaletteButton_Click(object sender, EventArgs e)
        {
            string paletteName = InputBox("Enter palette name:", "New Palette");
            if (string.IsNullOrWhiteSpace(paletteName))
                return;

            try
            {
                if (_paletteManager.GetPalette(paletteName) != null)
                {
                    MessageBox.Show("A palette with this name already exists.", 
                        "Duplicate Name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _paletteManager.CreatePalette(paletteName);

                // Refresh combobox
                _isLoading = true;
                var paletteNames = _paletteManager.GetPaletteNames();
                paletteComboBox.Items.Clear();
                foreach (var name in paletteNames)
                {
                    paletteComboBox.Items.Add(name);
                }
                paletteComboBox.SelectedItem = paletteName;
                // The combo box handler is muted, so the current name is set by hand to match the
                // selection.
                _currentPaletteName = paletteName;
                _isLoading = false;

                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating palette: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes the current palette after confirmation and moves to the first remaining one. The
        /// palette named exactly "Default" is refused, and that comparison is case-sensitive.
        /// </summary>
        private void DeletePaletteButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPaletteName))
                return;

            if (_currentPaletteName == "Default")
            {
                MessageBox.Show("Cannot delete the Default palette.", 
                    "Cannot Delete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = MessageBox.Show($"Are you sure you want to delete the palette '{_currentPaletteName}'?", 
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return;

            try
            {
                _paletteManager.DeletePalette(_currentPaletteName);

                _isLoading = true;
                var paletteNames = _paletteManager.GetPaletteNames();
                paletteComboBox.Items.Clear();
                foreach (var name in paletteNames)
                {
                    paletteComboBox.Items.Add(name);
                }
                if (paletteComboBox.Items.Count > 0)
                {
                    paletteComboBox.SelectedIndex = 0;
                }
                // With no palettes left, SelectedItem is null. The current name then becomes null
                // and RefreshColorList leaves the list empty.
                _currentPaletteName = paletteComboBox.SelectedItem as string;
                _isLoading = false;

                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting palette: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Renames the current palette, with the input box prefilled with the current name. A blank
        /// result, Cancel or an unchanged name does nothing, and a name that GetPalette already
        /// finds is refused.
        /// </summary>
        private void RenamePaletteButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPaletteName))
                return;

            string newName = InputBox("Enter new palette name:", "Rename Palette", _currentPaletteName);
            if (string.IsNullOrWhiteSpace(newName) || newName == _currentPaletteName)
                return;

            try
            {
                if (_paletteManager.GetPalette(newName) != null)
                {
                    MessageBox.Show("A palette with this name already exists.", 
                        "Duplicate Name", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _paletteManager.RenamePalette(_currentPaletteName, newName);

                _isLoading = true;
                var paletteNames = _paletteManager.GetPaletteNames();
                paletteComboBox.Items.Clear();
                foreach (var name in paletteNames)
                {
                    paletteComboBox.Items.Add(name);
                }
                paletteComboBox.SelectedItem = newName;
                // Both the selection and the current name are set to the new name, since the muted
                // handler will not update them.
                _currentPaletteName = newName;
                _isLoading = false;

                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error renaming palette: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Picks a color first and a name second; cancelling either step leaves the palette
        /// unchanged. The entry is appended to the end of the current palette's Colors list with no
        /// check for duplicate names.
        /// </summary>
        private void AddColorButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPaletteName))
            {
                MessageBox.Show("Please select or create a palette first.", 
                    "No Palette Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var colorDialog = new ColorDialog())
            {
                colorDialog.AllowFullOpen = true;
                if (colorDialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // Prompt for color name
                string colorName = InputBox("Enter color name:", "Add Color");
                if (string.IsNullOrWhiteSpace(colorName))
                    return;

                try
                {
                    // Alpha is dropped: a picked RGB(255, 128, 0) is stored as "#FF8000".
                    var hexColor = ColorToHex(colorDialog.Color);
                    var newColor = new NamedColor
                    {
                        Name = colorName,
                        Color = hexColor
                    };

                    // Add to active palette
                    var palette = _paletteManager.GetPalette(_currentPaletteName);
                    if (palette != null)
                    {
                        palette.Colors.Add(newColor);
                    }

                    RefreshColorList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error adding color: {ex.Message}", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Appends an entry named "No Fill" whose color is the sentinel. Several such entries can
        /// be added.
        /// </summary>
        private void AddNoFillButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPaletteName))
            {
                MessageBox.Show("Please select or create a palette first.",
                    "No Palette Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var newColor = new NamedColor
                {
                    Name = "No Fill",
                    Color = NoFillSentinel
                };
                var palette = _paletteManager.GetPalette(_currentPaletteName);
                if (palette != null)
                    palette.Colors.Add(newColor);
                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding No Fill: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the color picker on the selected entry's color and writes the new hex into the
        /// palette entry with the same Name. The list is then rebuilt and the row with that name is
        /// selected again.
        /// </summary>
        private void EditColorButton_Click(object sender, EventArgs e)
        {
            if (colorListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a color to edit.", 
                    "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var item = colorListView.SelectedItems[0];
            var namedColor = item.Tag as NamedColor;
            if (namedColor == null)
                return;

            Color currentColor;
            try
            {
                // A No Fill entry throws here because its text is not hex, so the picker opens on
                // black. Saving a pick replaces the sentinel with a hex code.
                currentColor = ParseColor(namedColor.Color);
            }
            catch
            {
                currentColor = Color.Black;
            }

            using (var colorDialog = new ColorDialog())
            {
                colorDialog.AllowFullOpen = true;
                colorDialog.Color = currentColor;

                if (colorDialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    var newHexColor = ColorToHex(colorDialog.Color);

                    // Update the named color
                    var palette = _paletteManager.GetPalette(_currentPaletteName);
                    if (palette != null)
                    {
                        // The entry is found again by Name rather than by reference, so when names
                        // repeat, the first entry with that name is the one changed.
                        var existingColor = palette.Colors.FirstOrDefault(c => c.Name == namedColor.Name);
                        if (existingColor != null)
                        {
                            existingColor.Color = newHexColor;
                        }
                    }

                    RefreshColorList();

                    // Try to select the same item
                    for (int i = 0; i < colorListView.Items.Count; i++)
                    {
                        // RefreshColorList dropped the selection, so it is restored by matching
                        // names.
                        var itemTag = colorListView.Items[i].Tag as NamedColor;
                        if (itemTag != null && itemTag.Name == namedColor.Name)
                        {
                            colorListView.Items[i].Selected = true;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error editing color: {ex.Message}", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Removes, after confirmation, the first palette entry whose Name matches the selected
        /// row's entry, then rebuilds the list.
        /// </summary>
        private void DeleteColorButton_Click(object sender, EventArgs e)
        {
            if (colorListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a color to delete.", 
                    "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var item = colorListView.SelectedItems[0];
            var namedColor = item.Tag as NamedColor;
            if (namedColor == null)
                return;

            var result = MessageBox.Show($"Are you sure you want to delete '{namedColor.Name}'?", 
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return;

            try
            {
                // Remove from palette
                var palette = _paletteManager.GetPalette(_currentPaletteName);
                if (palette != null)
                {
                    var colorToRemove = palette.Colors.FirstOrDefault(c => c.Name == namedColor.Name);
                    if (colorToRemove != null)
                    {
                        palette.Colors.Remove(colorToRemove);
                    }
                }

                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting color: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Swaps the selected entry with the one above it and keeps it selected. No selection or
        /// the top row does nothing.
        /// </summary>
        private void MoveUpButton_Click(object sender, EventArgs e)
        {
            if (colorListView.SelectedItems.Count == 0)
                return;

            // The row index is also the list index, because RefreshColorList adds rows in list
            // order.
            int index = colorListView.SelectedItems[0].Index;
            if (index <= 0)
                return;

            try
            {
                var palette = _paletteManager.GetPalette(_currentPaletteName);
                // The index is at least 1 here, so a swap needs two or more entries.
                if (palette?.Colors == null || palette.Colors.Count < 2)
                    return;

                // Swap colors
                var temp = palette.Colors[index];
                palette.Colors[index] = palette.Colors[index - 1];
                palette.Colors[index - 1] = temp;

                RefreshColorList();

                // Select moved item
                colorListView.Items[index - 1].Selected = true;
                // The rebuilt view holds the moved entry at index - 1. Selecting and focusing it
                // lets repeated clicks keep moving the same entry.
                colorListView.Items[index - 1].Focused = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error moving color: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Mirror of MoveUpButton_Click, swapping with the entry below.
        /// </summary>
        private void MoveDownButton_Click(object sender, EventArgs e)
        {
            if (colorListView.SelectedItems.Count == 0)
                return;

            int index = colorListView.SelectedItems[0].Index;
            var palette = _paletteManager.GetPalette(_currentPaletteName);
            // With five entries the last index is 4, and 4 >= 5 - 1, so the bottom row does not
            // move.
            if (palette?.Colors == null || index >= palette.Colors.Count - 1)
                return;

            try
            {
                // Swap colors
                var temp = palette.Colors[index];
                palette.Colors[index] = palette.Colors[index + 1];
                palette.Colors[index + 1] = temp;

                RefreshColorList();

                // Select moved item
                colorListView.Items[index + 1].Selected = true;
                colorListView.Items[index + 1].Focused = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error moving color: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks the import callback for colors, then lets the user replace the current palette's
        /// entries (Yes), append to them (No) or stop (Cancel). The palette check comes after that
        /// prompt, so with no palette selected the user answers first and then sees the warning.
        /// </summary>
        private void ImportExcelButton_Click(object sender, EventArgs e)
        {
            if (_importColorsCallback == null)
            {
                MessageBox.Show("No active workbook available to import colors from.", "Import Not Available",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var colors = _importColorsCallback();
                if (colors == null || colors.Count == 0)
                {
                    MessageBox.Show("No colors found in the active workbook.", "No Colors",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var result = MessageBox.Show(
                    $"Found {colors.Count} colors in the active workbook.\n\n" +
                    "Yes = Replace current palette colors\n" +
                    "No = Append to current palette",
                    "Import Excel Colors",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Cancel)
                    return;

                if (string.IsNullOrEmpty(_currentPaletteName))
                {
                    MessageBox.Show("Please select or create a palette first.", "No Palette Selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var palette = _paletteManager.GetPalette(_currentPaletteName);
                if (palette == null) return;

                if (result == DialogResult.Yes)
                {
                    // The palette gets its own list built from the imported entries rather than
                    // the list object the callback returned.
                    palette.Colors = new List<NamedColor>(colors);
                }
                else
                {
                    // Append skips colors already present, comparing only the upper-cased Color
                    // text and ignoring names. For example, an imported "#ff0000" is skipped when
                    // "#FF0000" exists. Null colors count as the empty string.
                    var existingHexes = new HashSet<string>(
                        palette.Colors.Select(c => (c.Color ?? "").ToUpperInvariant()));
                    foreach (var color in colors)
                    {
                        var hex = (color.Color ?? "").ToUpperInvariant();
                        if (!existingHexes.Contains(hex))
                        {
                            palette.Colors.Add(color);
                            // Each added hex joins the set, so a color repeated within the
                            // imported list is also added only once.
                            existingHexes.Add(hex);
                        }
                    }
                }

                RefreshColorList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error importing colors: {ex.Message}", "Import Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After confirmation, gives the current palette a new empty Colors list; the palette
        /// itself remains.
        /// </summary>
        private void ClearPaletteButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_currentPaletteName))
                return;

            var result = MessageBox.Show($"Are you sure you want to clear all colors from '{_currentPaletteName}'?", 
                "Confirm Clear", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return;

            try
            {
                var palette = _paletteManager.GetPalette(_currentPaletteName);
                if (palette != null)
                {
                    palette.Colors = new List<NamedColor>();
                    RefreshColorList();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error clearing palette: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves, then closes with OK. If saving throws, a message is shown and the dialog stays
        /// open.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                SaveActivePalette();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Saves without closing, so the user can keep editing.
        /// </summary>
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            try
            {
                SaveActivePalette();
                MessageBox.Show("Changes applied.", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error applying changes: {ex.Message}", "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Makes the edited palette the manager's active one, then calls SaveToSettings. With no
        /// current palette, nothing is set or saved.
        /// </summary>
        private void SaveActivePalette()
        {
            if (!string.IsNullOrEmpty(_currentPaletteName))
            {
                _paletteManager.ActivePalette = _currentPaletteName;
                _paletteManager.SaveToSettings();
            }
        }

        /// <summary>
        /// Turns "#RRGGBB" or "RRGGBB" into an opaque Color; for example, "#00FF7F" gives 0, 255,
        /// 127. Null, empty, or any length other than six after trimming gives black, so "#ABC" is
        /// black. Non-hex digits make Convert.ToInt32 throw, so callers wrap the call.
        /// </summary>
        private Color ParseColor(string hexColor)
        {
            if (string.IsNullOrEmpty(hexColor))
                return Color.Black;

            // TrimStart removes every leading '#', so "##112233" also parses.
            hexColor = hexColor.TrimStart('#');
            if (hexColor.Length == 6)
            {
                int r = Convert.ToInt32(hexColor.Substring(0, 2), 16);
                int g = Convert.ToInt32(hexColor.Substring(2, 2), 16);
                int b = Convert.ToInt32(hexColor.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            return Color.Black;
        }

        /// <summary>
        /// Writes each channel as two uppercase hex digits after a '#', the form ParseColor reads
        /// back. Alpha is not kept.
        /// </summary>
        private string ColorToHex(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        // Simple input box implementation
        public static string InputBox(string prompt, string title, string defaultValue = "")
        {
            // Shows a temporary modal form that is disposed on return. It returns the text box
            // contents when OK or Enter closes it, and null on Cancel, Escape or the close box. OK
            // can return an empty or whitespace string, which the callers check.
            using (var form = new Form())
            {
                form.Text = title;
                form.Width = 300;
                form.Height = 150;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowIcon = false;
                form.ShowInTaskbar = false;
                form.Font = new System.Drawing.Font("Segoe UI", 9F);

                var label = new Label
                {
                    Text = prompt,
                    Left = 20,
                    Top = 20,
                    Width = 250,
                    AutoSize = true
                };
                form.Controls.Add(label);

                var textBox = new TextBox
                {
                    Left = 20,
                    Top = 50,
                    Width = 250,
                    Text = defaultValue ?? ""
                };
                form.Controls.Add(textBox);

                var okButton = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Left = 130,
                    Top = 80,
                    Width = 70,
                    Height = 24
                };
                form.Controls.Add(okButton);

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Left = 210,
                    Top = 80,
                    Width = 70,
                    Height = 24
                };
                form.Controls.Add(cancelButton);

                // Enter and Escape map to the two buttons, whose DialogResult values close the
                // form.
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
            }
        }
    }
}
