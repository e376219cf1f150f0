/*
 * Shows the outcome of a batch link refresh as a read-only grid with one row per RefreshFailure,
 * under a summary of refreshed versus total links. The constructor builds the controls and then
 * fills the grid in list order. Each row's Tag records its position in _failures, so GoToSelected
 * can map the selected row back to its failure. Go to and double-click move PowerPoint's active
 * window to the failing slide and try to select the shape. Copy details puts every failure on the
 * clipboard as tab-separated text. The list passed in is stored as given, and rows refer to it by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Velrinex.Core.Models;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Modal dialog listing every link-refresh failure from a batch refresh
    /// operation. Each row shows the slide index, the shape/table/chart name,
    /// the link index (1-based), the source workbook path, sheet+cell, and the
    /// error message. Double-clicking a row navigates PowerPoint to the failing
    /// slide and selects the shape so the user can investigate or retry.
    /// The "Copy details" button copies all rows to the clipboard as tab-
    /// separated text — useful when filing a bug or sharing with a colleague.
    /// </summary>
    public class RefreshErrorsDialog : Form
    {
        /// <summary>
        /// May be null, since the constructor does not check it; GoToSelected then does nothing.
        /// </summary>
        private readonly PPT.Presentation _presentation;
        private readonly List<RefreshFailure> _failures;

        private DataGridView _grid;
        private Label _summaryLabel;
        private Button _goToButton;
        private Button _copyButton;
        private Button _closeButton;

        public RefreshErrorsDialog(
            PPT.Presentation presentation,
            int refreshedCount,
            int totalCount,
            List<RefreshFailure> failures)
        {
            _presentation = presentation;
            // A null list becomes an empty one, so the summary reports 0 failures and the grid has
            // no rows.
            _failures = failures ?? new List<RefreshFailure>();

            Text = "Velrinex — Link Refresh Errors";
            Size = new Size(900, 480);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(640, 320);

            // BuildUi must run first because PopulateGrid adds rows to the _grid it creates.
            BuildUi(refreshedCount, totalCount);
            PopulateGrid();
        }

        private void BuildUi(int refreshedCount, int totalCount)
        {
            // The text reads _failures.Count, so _failures must be assigned before BuildUi runs.
            _summaryLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(12, 10, 12, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Text = $"Refreshed {refreshedCount} of {totalCount} link(s) — {_failures.Count} failure(s). " +
                       "Select a row and click 'Go to' to navigate to the failing shape."
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                Font = new Font("Segoe UI", 9f)
            };

            // In Fill mode FillWeight values are relative shares of the width; these sum to 100,
            // so Error gets about 35%.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Slide", HeaderText = "Slide #", FillWeight = 8f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shape", HeaderText = "Shape", FillWeight = 18f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Link", HeaderText = "Link #", FillWeight = 7f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Workbook", HeaderText = "Workbook", FillWeight = 18f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cell", HeaderText = "Sheet!Cell", FillWeight = 14f });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Error", HeaderText = "Error", FillWeight = 35f });

            // RowIndex is -1 when a column header is double-clicked, so that case does not
            // navigate.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) GoToSelected(); };

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 8, 12, 8)
            };

            // This button is both AcceptButton and CancelButton, so Enter and Esc both close the
            // dialog with DialogResult.OK.
            _closeButton = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.OK };
            _copyButton = new Button { Text = "Copy details", Width = 110, Height = 30 };
            _goToButton = new Button { Text = "Go to", Width = 90, Height = 30 };

            _copyButton.Click += (s, e) => CopyAllToClipboard();
            _goToButton.Click += (s, e) => GoToSelected();

            // With RightToLeft flow the first control added sits at the right edge, so left to
            // right the buttons read Go to, Copy details, Close.
            buttonPanel.Controls.Add(_closeButton);
            buttonPanel.Controls.Add(_copyButton);
            buttonPanel.Controls.Add(_goToButton);

            Controls.Add(_grid);
            Controls.Add(buttonPanel);
            Controls.Add(_summaryLabel);

            AcceptButton = _closeButton;
            CancelButton = _closeButton;
        }

        private void PopulateGrid()
        {
            foreach (var f in _failures)
            {
                // A zero or negative index shows a dash, and GoToSelected will not navigate for
                // that row.
                var slideNum = f.SlideIndex > 0 ? f.SlideIndex.ToString() : "—";
                var linkNum = f.LinkIndex.HasValue ? f.LinkIndex.Value.ToString() : "—";
                // For example, sheet "Data" and cell "B4" give "Data!B4", sheet alone gives
                // "Data", and cell alone gives "B4", because the stray '!' is trimmed.
                var sheetCell = (!string.IsNullOrEmpty(f.SourceSheet) || !string.IsNullOrEmpty(f.SourceCell))
                    ? $"{f.SourceSheet}!{f.SourceCell}".Trim('!')
                    : "—";
                // Only the file name is shown; the clipboard copy keeps the full path.
                var workbook = string.IsNullOrEmpty(f.SourceWorkbook)
                    ? "—"
                    : Path.GetFileName(f.SourceWorkbook);

                var rowIndex = _grid.Rows.Add(slideNum, f.ShapeName ?? "—", linkNum, workbook, sheetCell, f.ErrorMessage ?? "");
                // The Tag holds the failure's list position and stays with its row even if the
                // grid's row order changes.
                _grid.Rows[rowIndex].Tag = rowIndex;
            }
        }

        private void GoToSelected()
        {
            if (_presentation == null) return;
            if (_grid.SelectedRows.Count == 0) return;
            // A missing or non-int Tag becomes -1, which the range check below rejects.
            var rowIdx = _grid.SelectedRows[0].Tag is int failureIdx ? failureIdx : -1;
            if (rowIdx < 0 || rowIdx >= _failures.Count) return;

            var failure = _failures[rowIdx];
            if (failure.SlideIndex <= 0) return;

            try
            {
                // If the index is beyond the deck's slide count, this COM call throws and the
                // catch shows a warning instead.
                var slide = _presentation.Slides[failure.SlideIndex];
                _presentation.Application.ActiveWindow.View.GotoSlide(failure.SlideIndex);

                if (!string.IsNullOrEmpty(failure.ShapeName))
                {
                    // A failed shape selection is ignored, so the user still lands on the slide
                    // even when the name no longer matches a shape.
                    try { slide.Shapes.Range(new[] { failure.ShapeName }).Select(Microsoft.Office.Core.MsoTriState.msoTrue); }
                    catch { }
                }

                // Brings PowerPoint forward without closing this dialog, so further rows can be
                // visited.
                _presentation.Application.Activate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Could not navigate to the failing shape: {ex.Message}",
                    "Velrinex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void CopyAllToClipboard()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Slide\tShape\tLink #\tWorkbook\tSheet!Cell\tError");
            foreach (var f in _failures)
            {
                // Unlike the grid, missing values become empty strings rather than dashes, and the
                // slide index is written as is, even when it is 0.
                var sc = (f.SourceSheet + "!" + f.SourceCell).Trim('!');
                sb.AppendLine(string.Join("\t",
                    f.SlideIndex.ToString(),
                    f.ShapeName ?? "",
                    f.LinkIndex.HasValue ? f.LinkIndex.Value.ToString() : "",
                    f.SourceWorkbook ?? "",
                    sc,
                    (f.ErrorMessage ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ")));
            }
            // Clipboard errors are swallowed and no message is shown.
            try { Clipboard.SetText(sb.ToString()); } catch { }
        }
    }
}
