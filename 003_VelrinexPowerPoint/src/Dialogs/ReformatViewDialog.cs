/*
 * Shows a presentation's formatting inventory across four tabs, each holding one ListBox. The
 * constructor builds the tabs, then fetches the inventory from the add-in's color tools and fills
 * the lists with count lines. PopulateTabs and Replace_Click find each list by tab index and
 * Controls[0], so they depend on the build order. If the analysis fails, an error box is shown and
 * Statistics does nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Dialog showing deck-wide formatting inventory
    /// </summary>
    public class ReformatViewDialog : Form
    {
        private Presentation _presentation;
        private FormattingInventory _inventory;
        private TabControl _tabControl;
        private System.ComponentModel.IContainer components;

        public ReformatViewDialog(Presentation presentation)
        {
            // Must run first because PopulateTabs reads the tab pages it creates.
            InitializeComponent();
            _presentation = presentation;
            AnalyzeFormatting();
        }

        /// <summary>
        /// Builds the tabs in the fixed order Fonts, Colors, Borders, Paragraphs. The tab control
        /// is added before the bottom panel, so it is docked last and fills only the space above
        /// the 60-pixel panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.Name = "ReformatViewDialog";
            this.Text = "Reformat View";
            this.StartPosition = FormStartPosition.CenterParent;

            // Create tabs
            _tabControl = new TabControl
            {
                Dock = DockStyle.Fill
            };

            // Fonts tab
            var fontsTab = new TabPage("Fonts");
            var fontsList = new ListBox { Dock = DockStyle.Fill };
            fontsTab.Controls.Add(fontsList);
            _tabControl.TabPages.Add(fontsTab);

            // Colors tab
            var colorsTab = new TabPage("Colors");
            var colorsList = new ListBox { Dock = DockStyle.Fill };
            colorsTab.Controls.Add(colorsList);
            _tabControl.TabPages.Add(colorsTab);

            // Borders tab
            var bordersTab = new TabPage("Borders");
            var bordersList = new ListBox { Dock = DockStyle.Fill };
            bordersTab.Controls.Add(bordersList);
            _tabControl.TabPages.Add(bordersTab);

            // Paragraph Styles tab
            var stylesTab = new TabPage("Paragraphs");
            var stylesList = new ListBox { Dock = DockStyle.Fill };
            stylesTab.Controls.Add(stylesList);
            _tabControl.TabPages.Add(stylesTab);

            // Bottom panel with controls
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BorderStyle = BorderStyle.FixedSingle
            };

            var replaceButton = new Button
            {
                Text = "Replace",
                Left = 10,
                Top = 15,
                Width = 100
            };
            replaceButton.Click += Replace_Click;

            var statisticsButton = new Button
            {
                Text = "Statistics",
                Left = 120,
                Top = 15,
                Width = 100
            };
            statisticsButton.Click += Statistics_Click;

            var closeButton = new Button
            {
                Text = "Close",
                Left = 800,
                Top = 15,
                Width = 80,
                DialogResult = DialogResult.Cancel
            };

            bottomPanel.Controls.Add(replaceButton);
            bottomPanel.Controls.Add(statisticsButton);
            bottomPanel.Controls.Add(closeButton);

            this.Controls.Add(_tabControl);
            this.Controls.Add(bottomPanel);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Runs inside the constructor, so any error box appears before the dialog is shown.
        /// </summary>
        private void AnalyzeFormatting()
        {
            try
            {
                // If PopulateTabs throws, _inventory stays set and the error is still reported.
                _inventory = Globals.ThisAddIn.ColorTools.ReformatView(_presentation);
                PopulateTabs();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error analyzing formatting: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PopulateTabs()
        {
            if (_inventory == null) return;

            // Fonts tab
            if (_tabControl.TabPages[0].Controls[0] is ListBox fontsList)
            {
                fontsList.Items.Clear();
                foreach (var font in _inventory.FontsUsed)
                {
                    // For example, the key Calibri with the value 12 becomes the line "Calibri (12
                    // uses)".
                    fontsList.Items.Add($"{font.Key} ({font.Value} uses)");
                }
            }

            // Colors tab
            if (_tabControl.TabPages[1].Controls[0] is ListBox colorsList)
            {
                colorsList.Items.Clear();
                foreach (var color in _inventory.FillColorsUsed)
                {
                    colorsList.Items.Add($"{color.Key} ({color.Value} uses)");
                }
            }

            // Borders tab
            if (_tabControl.TabPages[2].Controls[0] is ListBox bordersList)
            {
                bordersList.Items.Clear();
                foreach (var border in _inventory.BorderWeightsUsed)
                {
                    // Keys are shown as point weights, so 1.5 with 3 uses reads "1.5pt (3 uses)".
                    bordersList.Items.Add($"{border.Key}pt ({border.Value} uses)");
                }
            }

            // Paragraph Styles tab
            if (_tabControl.TabPages[3].Controls[0] is ListBox stylesList)
            {
                stylesList.Items.Clear();
                foreach (var style in _inventory.ParagraphStylesUsed)
                {
                    stylesList.Items.Add($"{style.Key} ({style.Value} uses)");
                }
            }
        }

        private void Replace_Click(object sender, EventArgs e)
        {
            // This is -1 when no tab is selected. No case matches then, so the item stays null.
            var currentTab = _tabControl.SelectedIndex;
            object selectedItem = null;

            switch (currentTab)
            {
                case 0:
                    selectedItem = (_tabControl.TabPages[0].Controls[0] as ListBox)?.SelectedItem;
                    break;
                case 1:
                    selectedItem = (_tabControl.TabPages[1].Controls[0] as ListBox)?.SelectedItem;
                    break;
                case 2:
                    selectedItem = (_tabControl.TabPages[2].Controls[0] as ListBox)?.SelectedItem;
                    break;
                case 3:
                    selectedItem = (_tabControl.TabPages[3].Controls[0] as ListBox)?.SelectedItem;
                    break;
            }

            if (selectedItem != null)
            {
                MessageBox.Show($"Replace functionality for {selectedItem} coming soon.", "Velrinex");
            }
            else
            {
                // Also reached when the selected tab's list has no selection.
                MessageBox.Show("Please select an item to replace.", "Velrinex");
            }
        }

        private void Statistics_Click(object sender, EventArgs e)
        {
            // Skipped when analysis failed and left the inventory null.
            if (_inventory == null) return;

            var stats = _inventory.GetStats();
            // CRLF pairs are used for the line breaks, with blank lines between groups in the
            // message box.
            var message = $"Formatting Statistics\r\n\r\n" +
                         $"Total Fonts Used: {stats.TotalFontsUsed}\r\n" +
                         $"Most Common Font: {stats.MostCommonFont}\r\n\r\n" +
                         $"Total Font Sizes Used: {stats.TotalFontSizesUsed}\r\n" +
                         $"Most Common Size: {stats.MostCommonFontSize}pt\r\n\r\n" +
                         $"Total Colors Used: {stats.TotalColorsUsed}\r\n" +
                         $"Most Common Color: {stats.MostCommonColor}\r\n\r\n" +
                         $"Total Border Weights Used: {stats.TotalBorderWeightsUsed}\r\n";

            MessageBox.Show(message, "Formatting Statistics", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing)
        {
            // Only disposes components when the container has been created. The base call disposes
            // the child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponentDesigner()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Text = "ReformatViewDialog";
        }
    }
}
