/*
 * Lets the user edit three colour lists stored as JSON arrays under Colors.ColorCycles in the
 * given SettingsManager. The constructor reads each array from the settings tree and shows it one
 * entry per line in a multiline text box. Closing with OK calls Save, which rebuilds each array
 * from its box and writes the settings file. Keys, titles and _boxes share the indices 0 to 2, so
 * box i always holds the list stored under Keys[i].
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Velrinex.Core.Settings;

namespace Velrinex.Excel.Dialogs
{
    /// <summary>
    /// Edits the font, fill and border colour cycles (Colors.ColorCycles.*, one "#RRGGBB" a line)
    /// that the format cycles read; an empty list means the built-in cycle. OK saves the settings.
    /// </summary>
    public class ColorCyclesDialog : Form
    {
        private static readonly string[] Keys = { "FontColors", "FillColors", "BorderColors" };
        private readonly SettingsManager _settings;
        private readonly TextBox[] _boxes = new TextBox[3];

        public ColorCyclesDialog(SettingsManager settings)
        {
            _settings = settings;
            Text = "Color Cycles";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(372, 310);
            Font = new Font("Segoe UI", 9f);

            // SelectToken follows the dotted path through Colors to ColorCycles; if that object is
            // absent or is not a JObject, cycles is null and every box starts empty.
            var cycles = _settings.GetAllSettings()?.SelectToken("Colors.ColorCycles") as JObject;
            string[] titles = { "Font", "Fill", "Border" };
            for (int i = 0; i < 3; i++)
            {
                Controls.Add(new Label { Text = titles[i], Location = new Point(12 + i * 120, 12), AutoSize = true });
                // A missing key or a value that is not an array gives an empty sequence and an
                // empty box; each entry is shown through ToString.
                var values = (cycles?[Keys[i]] as JArray)?.Select(t => t.ToString()) ?? Enumerable.Empty<string>();
                _boxes[i] = new TextBox
                {
                    Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                    Location = new Point(12 + i * 120, 32), Size = new Size(108, 200),
                    Text = string.Join("\r\n", values)
                };
                Controls.Add(_boxes[i]);
            }
            Controls.Add(new Label { Text = "One #RRGGBB (or NOFILL) a line; an empty list uses the built-in cycle.", Location = new Point(12, 240), AutoSize = true });

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(206, 274), Size = new Size(75, 25) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(287, 274), Size = new Size(75, 25) };
            // FormClosing runs on every close, so the DialogResult check keeps Cancel, Escape and
            // the window's close box from writing anything.
            FormClosing += (s, e) => { if (DialogResult == DialogResult.OK) Save(); };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // Writes the three lists under Colors.ColorCycles and saves the settings.
        private void Save()
        {
            var root = _settings.GetAllSettings();
            // A missing Colors or ColorCycles value, or one that is not an object, is replaced in
            // the tree by a new empty object before the lists are written into it.
            var colors = root["Colors"] as JObject ?? (JObject)(root["Colors"] = new JObject());
            var cycles = colors["ColorCycles"] as JObject ?? (JObject)(colors["ColorCycles"] = new JObject());
            for (int i = 0; i < 3; i++)
            {
                // Lines are trimmed and blank ones dropped, so a box holding " #FF0000 ", "" and
                // "#00FF00" saves ["#FF0000", "#00FF00"]. An all-blank box saves an empty array,
                // and entries are not checked against the #RRGGBB form.
                var lines = _boxes[i].Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray<object>();
                cycles[Keys[i]] = new JArray(lines);
            }
            // The one-shot font cycle migration would otherwise replace the list saved here.
            _settings.SetString("Colors.ColorCycles.FontColorsMigratedV3", "true");
            _settings.Save();
        }
    }
}
