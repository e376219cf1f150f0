using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Velrinex.Core.Dialogs;
using Velrinex.Core.Settings;
using Velrinex.Excel.Services;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// The AutoColor settings under Colors.AutoColor: the font colour of each cell type and the
    /// Dates, Text and OnEntry switches, stored as the "true"/"false" strings AutoColor compares.
    /// </summary>
    public class AutoColorSettings : SettingsDialogBase
    {
        private const string Prefix = "Colors.AutoColor.";

        /// <summary>
        /// The cell types AutoColor tells apart, with their label and built-in colour.
        /// </summary>
        public static readonly (string Type, string Label, string DefaultHex)[] CellTypes =
        {
            ("HardcodedInput", "Hardcoded input", "#0000FF"),
            ("Formula", "Formula", "#000000"),
            ("WorksheetLink", "Link to another sheet", "#008000"),
            ("WorkbookLink", "Link to another workbook", "#800080"),
            ("Hyperlink", "Hyperlink", "#FF8C00"),
            ("ExternalData", "External data", "#404040"),
            ("Error", "Error", "#FF0000")
        };

        public AutoColorSettings() : base("AutoColor Settings")
        {
            LoadSettings();
        }

        /// <summary>
        /// Cell type to font colour as "#RRGGBB".
        /// </summary>
        public Dictionary<string, string> FontColors { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Numbers in a date format and date values count as inputs (on unless stored otherwise).
        /// </summary>
        public bool Dates { get; set; }

        /// <summary>
        /// Text values count as inputs.
        /// </summary>
        public bool Text { get; set; }

        /// <summary>
        /// Cells are recoloured as they are entered.
        /// </summary>
        public bool OnEntry { get; set; }

        /// <summary>
        /// Reads the stored values; a colour not set reads as its built-in colour.
        /// </summary>
        public override void LoadSettings()
        {
            var settings = SettingsManager.Instance;
            foreach (var cellType in CellTypes)
            {
                string hex = settings.GetString(Prefix + cellType.Type + ".FontColor", "");
                FontColors[cellType.Type] = string.IsNullOrEmpty(hex) ? cellType.DefaultHex : hex;
            }
            string dates = settings.GetString(Prefix + "Behavior.Dates", "");
            Dates = string.IsNullOrEmpty(dates) || dates == "true";
            Text = settings.GetString(Prefix + "Behavior.Text", "") == "true";
            OnEntry = settings.GetString(Prefix + "Behavior.OnEntry", "") == "true";
            ClearDirty();
        }

        /// <summary>
        /// Writes every value and saves the settings file.
        /// </summary>
        public override void SaveSettings()
        {
            var settings = SettingsManager.Instance;
            foreach (var pair in FontColors)
                settings.SetString(Prefix + pair.Key + ".FontColor", pair.Value);
            settings.SetString(Prefix + "Behavior.Dates", Dates ? "true" : "false");
            settings.SetString(Prefix + "Behavior.Text", Text ? "true" : "false");
            settings.SetString(Prefix + "Behavior.OnEntry", OnEntry ? "true" : "false");
            settings.Save();
        }

        /// <summary>
        /// Notes a change made in the dialog.
        /// </summary>
        public void Changed()
        {
            MarkDirty();
        }
    }

    /// <summary>
    /// Edits <see cref="AutoColorSettings"/>: a colour button per cell type and three switches;
    /// OK saves, Cancel leaves the stored settings as they were.
    /// </summary>
    public class AutoColorSettingsDialog : Form
    {
        /// <summary>
        /// The values being edited.
        /// </summary>
        public AutoColorSettings Settings { get; } = new AutoColorSettings();

        public AutoColorSettingsDialog()
        {
            Text = Settings.DialogTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);

            int top = 12;
            foreach (var cellType in AutoColorSettings.CellTypes)
            {
                string type = cellType.Type;
                Controls.Add(new Label { Text = cellType.Label, Left = 12, Top = top + 3, Width = 160 });
                var button = new Button { Name = type, Left = 180, Top = top, Width = 108, FlatStyle = FlatStyle.Flat, BackColor = ToColor(Settings.FontColors[type], cellType.DefaultHex) };
                button.Click += (s, e) =>
                {
                    using (var cd = new ColorDialog { Color = button.BackColor, FullOpen = true })
                    {
                        if (cd.ShowDialog(this) == DialogResult.OK) button.BackColor = cd.Color;
                    }
                };
                button.BackColorChanged += (s, e) =>
                {
                    Settings.FontColors[type] = $"#{button.BackColor.R:X2}{button.BackColor.G:X2}{button.BackColor.B:X2}";
                    Settings.Changed();
                };
                Controls.Add(button);
                top += 32;
            }

            AddSwitch("Dates count as inputs", Settings.Dates, v => Settings.Dates = v, ref top);
            AddSwitch("Text counts as input", Settings.Text, v => Settings.Text = v, ref top);
            AddSwitch("Recolour cells on entry", Settings.OnEntry, v => Settings.OnEntry = v, ref top);

            var ok = new Button { Text = "OK", Left = 124, Top = top + 8, Width = 80, Height = 28, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 210, Top = top + 8, Width = 80, Height = 28, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(300, top + 48);
        }

        private void AddSwitch(string text, bool value, Action<bool> set, ref int top)
        {
            var box = new CheckBox { Text = text, Checked = value, Left = 12, Top = top, Width = 276 };
            box.CheckedChanged += (s, e) =>
            {
                set(box.Checked);
                Settings.Changed();
            };
            Controls.Add(box);
            top += 28;
        }

        private static Color ToColor(string hex, string fallbackHex)
        {
            try
            {
                return ColorTranslator.FromOle(FormatCycleService.HexToOleColor(hex));
            }
            catch (Exception)
            {
                return ColorTranslator.FromOle(FormatCycleService.HexToOleColor(fallbackHex));
            }
        }

        /// <summary>
        /// Saves the edited values when the dialog closes with OK.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (DialogResult == DialogResult.OK && Settings.IsDirty)
                Settings.Apply();
            base.OnFormClosed(e);
        }
    }
}
