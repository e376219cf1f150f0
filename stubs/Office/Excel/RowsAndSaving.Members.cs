// Stand-in for the Office object model (host code, not project code): outline levels of rows and columns
// (Range.Group/Ungroup/OutlineLevel, Outline.ShowLevels) and Application.GetSaveAsFilename.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        /// <summary>Outline level of each grouped row (level 1, ungrouped, is not stored).</summary>
        internal readonly Dictionary<int, int> RowOutline = new Dictionary<int, int>();
        /// <summary>Outline level of each grouped column.</summary>
        internal readonly Dictionary<int, int> ColumnOutline = new Dictionary<int, int>();

        internal Dictionary<int, int> OutlineOf(bool columns) => columns ? ColumnOutline : RowOutline;
    }

    public partial class Range
    {
        private bool IsColumnRange(Rect a) => Mode == RangeMode.Columns || (a.R1 == 1 && a.R2 == A1.MaxRows);

        /// <summary>Each row (or column) of the range with its current outline level.</summary>
        private List<(Dictionary<int, int> outline, int line, int level)> OutlineLines()
        {
            var list = new List<(Dictionary<int, int>, int, int)>();
            foreach (var a in AreaList)
            {
                bool columns = IsColumnRange(a);
                var outline = Sheet.OutlineOf(columns);
                for (int i = columns ? a.C1 : a.R1; i <= (columns ? a.C2 : a.R2); i++)
                    list.Add((outline, i, outline.TryGetValue(i, out var l) ? l : 1));
            }
            return list;
        }

        private static void SetLevel(Dictionary<int, int> outline, int line, int level)
        {
            if (level <= 1) outline.Remove(line); else outline[line] = Math.Min(level, 8);
        }

        /// <summary>Outline level (1 to 8) of the first row, or of the first column of a column range.</summary>
        public dynamic OutlineLevel
        {
            get => OutlineLines()[0].level;
            set
            {
                int level = Convert.ToInt32((object)value);
                if (level < 1 || level > 8) throw new COMException("Unable to set the OutlineLevel property of the Range class", unchecked((int)0x800A03EC));
                foreach (var x in OutlineLines()) SetLevel(x.outline, x.line, level);
            }
        }

        /// <summary>Groups the rows (or columns) one outline level deeper, up to 8.</summary>
        public dynamic Group(object Start = null, object End = null, object By = null, object Periods = null)
        {
            var lines = OutlineLines();
            if (lines.Any(x => x.level >= 8)) throw new COMException("Group method of Range class failed", unchecked((int)0x800A03EC));
            foreach (var x in lines) SetLevel(x.outline, x.line, x.level + 1);
            return true;
        }

        /// <summary>Takes the grouped rows (or columns) one level up; fails when none is grouped, as Excel does.</summary>
        public dynamic Ungroup()
        {
            var lines = OutlineLines();
            if (lines.All(x => x.level <= 1)) throw new COMException("Ungroup method of Range class failed", unchecked((int)0x800A03EC));
            foreach (var x in lines) SetLevel(x.outline, x.line, x.level - 1);
            return true;
        }
    }

    public partial class Outline
    {
        private readonly Worksheet _sheet;

        internal Outline(Worksheet sheet) { _sheet = sheet; }

        /// <summary>Shows the grouped rows (columns) at or above the level and hides the deeper ones; 0 leaves them as they are.</summary>
        private void Show(bool columns, int levels)
        {
            if (levels <= 0 || _sheet == null) return;
            var hidden = columns ? _sheet.HiddenColumns : _sheet.HiddenRows;
            foreach (var kv in _sheet.OutlineOf(columns))
            {
                if (kv.Value > levels) hidden.Add(kv.Key); else hidden.Remove(kv.Key);
            }
        }
    }

    public partial class Application
    {
        /// <summary>
        /// Asks for a file name in a small Save As box (no file is written): the name typed, or
        /// false when the box is cancelled or left empty.
        /// </summary>
        public dynamic GetSaveAsFilename(object InitialFilename = null, object FileFilter = null, object FilterIndex = null, object Title = null, object ButtonText = null)
        {
            using (var form = new WinForms.Form())
            {
                form.Text = A1.IsMissing(Title) ? "Save As" : Convert.ToString(Title);
                form.ClientSize = new System.Drawing.Size(420, 80);
                form.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
                form.StartPosition = WinForms.FormStartPosition.CenterScreen;
                var name = new WinForms.TextBox { Location = new System.Drawing.Point(10, 12), Width = 400, Text = A1.IsMissing(InitialFilename) ? "" : Convert.ToString(InitialFilename) };
                var ok = new WinForms.Button { Text = A1.IsMissing(ButtonText) ? "Save" : Convert.ToString(ButtonText), Location = new System.Drawing.Point(250, 44), DialogResult = WinForms.DialogResult.OK };
                var cancel = new WinForms.Button { Text = "Cancel", Location = new System.Drawing.Point(335, 44), DialogResult = WinForms.DialogResult.Cancel };
                form.Controls.AddRange(new WinForms.Control[] { name, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() != WinForms.DialogResult.OK || string.IsNullOrWhiteSpace(name.Text)) return false;
                return name.Text.Trim();
            }
        }
    }
}
