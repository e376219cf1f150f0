/*
 * Edits the data labels of one Excel chart directly: each arrow click or position choice is
 * applied to the chart at once, and nothing is buffered or rolled back when the dialog closes. The
 * series list sets the scope. Index 0 means all series, and index i means the chart's series i,
 * which lines up with the 1-based SeriesCollection because "All series" takes slot 0. Nudge and
 * SetPosition both get their targets from GetLabels, which reads the chart again on each call. COM
 * failures are swallowed per label or per scan, and the remaining labels are still handled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace Velrinex.Excel.Dialogs
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// Moves a chart's data labels: nudges them by a step in points or sets their position.
    /// Each click acts on the chart at once; Close ends the dialog.
    /// </summary>
    public class MoveDataLabelsDialog : Form
    {
        private readonly Excel.Chart _chart;
        private readonly ComboBox _seriesCombo;
        private readonly NumericUpDown _step;
        private readonly ComboBox _positionCombo;

        // Positions offered, in the order of the position list.
        private static readonly Excel.XlDataLabelPosition[] Positions =
        {
            Excel.XlDataLabelPosition.xlLabelPositionAbove,
            Excel.XlDataLabelPosition.xlLabelPositionBelow,
            Excel.XlDataLabelPosition.xlLabelPositionLeft,
            Excel.XlDataLabelPosition.xlLabelPositionRight,
            Excel.XlDataLabelPosition.xlLabelPositionCenter,
            Excel.XlDataLabelPosition.xlLabelPositionInsideEnd,
            Excel.XlDataLabelPosition.xlLabelPositionInsideBase,
            Excel.XlDataLabelPosition.xlLabelPositionOutsideEnd
        };

        public MoveDataLabelsDialog(Excel.Chart chart)
        {
            _chart = chart;

            Text = "Move Data Labels";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 230);
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Text = "Series", Left = 12, Top = 15, Width = 90 });
            _seriesCombo = new ComboBox { Left = 110, Top = 12, Width = 178, DropDownStyle = ComboBoxStyle.DropDownList };
            _seriesCombo.Items.Add("All series");
            try
            {
                // Item i of the list is series i. If reading fails partway, the list is cut short
                // there, but the items already added still map to the right series.
                int count = _chart.SeriesCollection().Count;
                for (int i = 1; i <= count; i++)
                {
                    var series = _chart.SeriesCollection(i) as Excel.Series;
                    // An entry that is not a Series falls back to "Series i", which keeps the item
                    // count and the index mapping aligned.
                    _seriesCombo.Items.Add(series != null ? series.Name : "Series " + i);
                }
            }
            catch (Exception)
            {
            }
            _seriesCombo.SelectedIndex = 0;
            Controls.Add(_seriesCombo);

            Controls.Add(new Label { Text = "Step (pt)", Left = 12, Top = 49, Width = 90 });
            // Step in points, 1 to 100. It is multiplied into each nudge.
            _step = new NumericUpDown { Left = 110, Top = 46, Width = 70, Minimum = 1, Maximum = 100, Value = 2 };
            Controls.Add(_step);

            // Nudge buttons in a cross: up, left, right, down.
            AddNudgeButton("▲", 200, 44, 0, -1);
            AddNudgeButton("◀", 176, 74, -1, 0);
            AddNudgeButton("▶", 224, 74, 1, 0);
            AddNudgeButton("▼", 200, 104, 0, 1);

            Controls.Add(new Label { Text = "Position", Left = 12, Top = 147, Width = 90 });
            _positionCombo = new ComboBox { Left = 110, Top = 144, Width = 178, DropDownStyle = ComboBoxStyle.DropDownList };
            _positionCombo.Items.AddRange(new object[] { "Above", "Below", "Left", "Right", "Center", "Inside end", "Inside base", "Outside end" });
            // SelectionChangeCommitted fires only on a user choice, so the list starting with no
            // selection moves nothing. The chosen index is used directly into Positions, so the
            // text list and the array must stay in the same order.
            _positionCombo.SelectionChangeCommitted += (s, e) => SetPosition(Positions[_positionCombo.SelectedIndex]);
            Controls.Add(_positionCombo);

            var close = new Button { Text = "Close", Left = 208, Top = 190, Width = 80, Height = 28, DialogResult = DialogResult.OK };
            Controls.Add(close);
            AcceptButton = close;
            // Close is both the Accept and the Cancel button, so Enter and Esc both just close.
            // Changes already made to the chart stay.
            CancelButton = close;
        }

        private void AddNudgeButton(string text, int left, int top, int dx, int dy)
        {
            var button = new Button { Text = text, Left = left, Top = top, Width = 26, Height = 26 };
            // The step is read at click time, not when the button is built. Example: step 2 on ◀
            // (dx -1, dy 0) nudges by -2, 0 points; on ▼ (dx 0, dy 1) it nudges by 0, +2.
            button.Click += (s, e) => Nudge(dx * (double)_step.Value, dy * (double)_step.Value);
            Controls.Add(button);
        }

        /// <summary>
        /// Moves every shown data label of the chosen series by dx, dy points.
        /// </summary>
        private void Nudge(double dx, double dy)
        {
            foreach (Excel.DataLabel label in GetLabels())
            {
                try
                {
                    // If setting Left fails, Top is skipped for that label only, and the other
                    // labels still move.
                    label.Left += dx;
                    label.Top += dy;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sets the position of every shown data label of the chosen series; chart types that do
        /// not allow a position leave those labels where they are.
        /// </summary>
        private void SetPosition(Excel.XlDataLabelPosition position)
        {
            foreach (Excel.DataLabel label in GetLabels())
            {
                try
                {
                    // A position the chart type does not allow throws for that label. The label is
                    // skipped and the loop goes on.
                    label.Position = position;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The data labels shown on the points of the series chosen in the list (all when index 0).
        /// </summary>
        private List<Excel.DataLabel> GetLabels()
        {
            var labels = new List<Excel.DataLabel>();
            try
            {
                int count = _chart.SeriesCollection().Count;
                for (int i = 1; i <= count; i++)
                {
                    // Index 0 keeps every series. Any other index keeps only the series with the
                    // same number.
                    if (_seriesCombo.SelectedIndex > 0 && _seriesCombo.SelectedIndex != i)
                        continue;
                    var series = _chart.SeriesCollection(i) as Excel.Series;
                    if (series == null)
                        continue;
                    int points = series.Points().Count;
                    for (int p = 1; p <= points; p++)
                    {
                        var point = series.Points(p) as Excel.Point;
                        // Points without a shown label are left out, so neither nudging nor
                        // positioning ever adds a label.
                        if (point != null && point.HasDataLabel)
                            labels.Add(point.DataLabel);
                    }
                }
            }
            catch (Exception)
            {
            }
            // A COM failure during the scan returns only the labels gathered up to that point,
            // possibly none.
            return labels;
        }
    }
}
