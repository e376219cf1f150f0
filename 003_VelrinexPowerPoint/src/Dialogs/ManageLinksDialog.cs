/*
 * Shows every linked Excel chart in the presentation in a two-pane window: a per-slide summary on
 * the left and a filterable, multi-select link table on the right. ReloadLinks asks the add-in's
 * link manager service for all links once and stores them in _allLinks. RebuildSlideList and
 * ApplyFilter then redraw both lists from that cached list without scanning again. Refresh and
 * break actions call the service per shape and then rescan, so the lists and the summary reflect
 * the new state. The Shown handler fits the window to the screen, places the splitter, and only
 * then starts resizing the Workbook column on each resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Presentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using Velrinex.PowerPoint.Models;
using Velrinex.PowerPoint.Services;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Non-modal dialog for managing linked Excel charts on the presentation.
    ///   - Left list: 'All slides' + one row per slide that has linked charts,
    ///     each showing the count and how many are broken.
    ///   - Right list: every link in the presentation (filtered by the selected
    ///     slide + status), multi-select for batch operations.
    /// Offers refresh / break / jump-to actions.
    /// </summary>
    public class ManageLinksDialog : Form
    {
        /// <summary>
        /// Passed to every service call that works on the whole deck (scan, refresh, break); the
        /// GoToShape calls take only slide and shape numbers.
        /// </summary>
        private readonly Presentation _presentation;

        private Label _summaryLabel;
        private ComboBox _statusFilterCombo;
        private Button _rescanButton;
        private SplitContainer _split;
        private ListView _slideList;
        private ListView _linksList;
        private Label _statusLabel;
        private Button _refreshAllButton;
        private Button _refreshSelectedButton;
        private Button _breakLinkButton;
        private Button _closeButton;
        private ToolTip _toolTip;

        /// <summary>
        /// Cache of the last scan that the slide list, the filters and the action handlers read; it
        /// is never null, and it stays stale until ReloadLinks replaces it.
        /// </summary>
        private List<LinkInfo> _allLinks = new List<LinkInfo>();

        /// <summary>
        /// Looked up on every access rather than stored, so each call goes to whatever LinkManager
        /// the add-in currently holds.
        /// </summary>
        private static LinkManagerService Service => Globals.ThisAddIn.LinkManager;

        // ----------------------------------------------------------------
        // Construction
        // ----------------------------------------------------------------

        public ManageLinksDialog(Presentation presentation)
        {
            _presentation = presentation;
            // Controls must exist before ReloadLinks writes the labels and fills the lists, so the
            // order of these two calls matters.
            InitializeComponent();
            ReloadLinks();
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            Text = "Manage Links";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = AiReviewTheme.Surface;
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;

            // Default size; the Shown handler clamps it to the screen's
            // working area if needed.
            ClientSize = new Size(1010, 600);
            MinimumSize = new Size(840, 460);

            _toolTip = new ToolTip();

            // ----------------- Header: title + summary + actions -----------------
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = AiReviewTheme.Surface,
                Padding = new Padding(16, 0, 0, 0)
            };

            var titleLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Manage Links",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = AiReviewTheme.Navy,
                BackColor = AiReviewTheme.Surface
            };

            var headerActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 10, 12, 0),
                BackColor = AiReviewTheme.Surface
            };

            _rescanButton = new Button
            {
                Text = "Rescan",
                Size = new Size(80, 30),
                Margin = new Padding(8, 0, 0, 0)
            };
            AiReviewTheme.StyleSecondary(_rescanButton);
            _rescanButton.Click += (s, e) => ReloadLinks();

            _statusFilterCombo = new ComboBox
            {
                Size = new Size(120, 24),
                Margin = new Padding(8, 3, 0, 0),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _statusFilterCombo.Items.AddRange(new object[]
            {
                "All statuses", "Valid", "Cloud", "Broken", "Modified"
            });
            _statusFilterCombo.SelectedIndex = 0;
            _statusFilterCombo.SelectedIndexChanged += (s, e) => ApplyFilter();

            _summaryLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 8, 4, 0),
                ForeColor = AiReviewTheme.SteelBlue,
                BackColor = AiReviewTheme.Surface
            };

            headerActions.Controls.Add(_rescanButton);
            headerActions.Controls.Add(_statusFilterCombo);
            headerActions.Controls.Add(_summaryLabel);

            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(headerActions);

            // ----------------- Main split: slide list | link table -----------------
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = AiReviewTheme.SeparatorColor,
                SplitterWidth = 4
            };
            _split.Panel1.BackColor = AiReviewTheme.Surface;
            _split.Panel2.BackColor = AiReviewTheme.Surface;

            _slideList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BorderStyle = BorderStyle.None,
                BackColor = AiReviewTheme.Surface,
                ForeColor = AiReviewTheme.BodyText
            };
            _slideList.Columns.Add("Slides with links", 188);
            _slideList.SelectedIndexChanged += (s, e) => ApplyFilter();
            _slideList.DoubleClick += SlideList_DoubleClick;
            _toolTip.SetToolTip(_slideList, "Double-click a slide to jump to it.");

            _linksList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = true,
                BorderStyle = BorderStyle.None,
                BackColor = AiReviewTheme.Surface,
                ForeColor = AiReviewTheme.BodyText
            };
            _linksList.Columns.Add("Slide",     52);
            _linksList.Columns.Add("Type",      72);
            _linksList.Columns.Add("Shape",     140);
            // Workbook is the flex column — its width is recomputed in
            // AutoSizeColumns once the form is shown and on every resize.
            _linksList.Columns.Add("Workbook",  190);
            _linksList.Columns.Add("Range",     160);
            _linksList.Columns.Add("Status",    80);
            _linksList.Columns.Add("Refreshed", 124);
            _linksList.DoubleClick += LinksList_DoubleClick;
            _toolTip.SetToolTip(_linksList, "Double-click a link to jump to its slide and select the shape.");

            _split.Panel1.Controls.Add(_slideList);
            _split.Panel2.Controls.Add(_linksList);

            // ----------------- Footer: status + action buttons -----------------
            var footerPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                BackColor = AiReviewTheme.BarBackground,
                Padding = new Padding(16, 11, 0, 11)
            };

            var footerButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 0, 10, 0),
                BackColor = AiReviewTheme.BarBackground
            };

            _closeButton = new Button
            {
                Text = "Close",
                Size = new Size(84, 32),
                Margin = new Padding(4, 0, 0, 0)
            };
            AiReviewTheme.StyleSecondary(_closeButton);
            _closeButton.Click += (s, e) => Close();

            _refreshAllButton = new Button
            {
                Text = "Refresh All",
                Size = new Size(110, 34),
                Margin = new Padding(4, 0, 4, 0)
            };
            AiReviewTheme.StylePrimary(_refreshAllButton);
            _refreshAllButton.Click += RefreshAll_Click;

            _refreshSelectedButton = new Button
            {
                Text = "Refresh Selected",
                Size = new Size(124, 32),
                Margin = new Padding(4, 0, 0, 0)
            };
            AiReviewTheme.StyleSecondary(_refreshSelectedButton);
            _refreshSelectedButton.Click += RefreshSelected_Click;

            _breakLinkButton = new Button
            {
                Text = "Break Link…",
                Size = new Size(100, 32),
                Margin = new Padding(4, 0, 0, 0)
            };
            AiReviewTheme.StyleSecondary(_breakLinkButton);
            _breakLinkButton.Click += BreakLink_Click;

            footerButtons.Controls.Add(_closeButton);
            footerButtons.Controls.Add(_refreshAllButton);
            footerButtons.Controls.Add(_refreshSelectedButton);
            footerButtons.Controls.Add(_breakLinkButton);

            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = AiReviewTheme.SubtleText,
                BackColor = AiReviewTheme.BarBackground
            };

            footerPanel.Controls.Add(_statusLabel);
            footerPanel.Controls.Add(footerButtons);

            // ----------------- Composition in z-order (front first) -----------------
            CancelButton = _closeButton;
            Controls.Add(_split);
            Controls.Add(AiReviewTheme.Separator(DockStyle.Bottom));
            Controls.Add(footerPanel);
            Controls.Add(AiReviewTheme.Separator(DockStyle.Top));
            Controls.Add(headerPanel);

            // Once shown: fit the dialog to the monitor's working area, place
            // the splitter and size the workbook column.
            Shown += ManageLinksDialog_Shown;

            ResumeLayout();
        }

        // ----------------------------------------------------------------
        // Form lifecycle
        // ----------------------------------------------------------------

        private void ManageLinksDialog_Shown(object sender, EventArgs e)
        {
            // Step 1 — shrink the dialog to the current monitor's working area
            // if it is larger, and move it so it lies fully on screen.
            try
            {
                // Example: with a working area of 1280x720 at the origin, a window 650 high at Top
                // 200 keeps its height and gets top = max(0, min(200, 720 - 650)) = 70.
                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                int width = Math.Min(Width, workingArea.Width);
                int height = Math.Min(Height, workingArea.Height);
                if (width != Width || height != Height)
                {
                    // The Size setter still honours MinimumSize, so on a very small screen Width
                    // can stay larger than the working area.
                    Size = new Size(width, height);
                }
                // Math.Max is applied last, so when the window is still wider or taller than the
                // area its top-left corner is pinned to the area's corner rather than pushed off
                // screen.
                int left = Math.Max(workingArea.Left, Math.Min(Left, workingArea.Right - Width));
                int top = Math.Max(workingArea.Top, Math.Min(Top, workingArea.Bottom - Height));
                Location = new Point(left, top);
            }
            catch (Exception) { }

            // Step 2 — place the splitter now that the final width is known,
            // keeping it within the bounds allowed by both panels' minimum sizes.
            try
            {
                int panel1Min = _split.Panel1MinSize;
                int panel2Min = _split.Panel2MinSize;
                // Example: split width 1000, Panel2MinSize 25, splitter 4 gives available = 971,
                // so the distance becomes min(max(210, Panel1MinSize), 971) = 210.
                int available = _split.Width - panel2Min - _split.SplitterWidth;
                // When there is no room beyond Panel1MinSize the distance is left unchanged,
                // because an out-of-range SplitterDistance would throw.
                if (available > panel1Min)
                {
                    _split.SplitterDistance = Math.Min(Math.Max(210, panel1Min), available);
                }
            }
            catch (Exception) { }

            AutoSizeColumns();
            // Subscribed here rather than in InitializeComponent, so column sizing only starts
            // once the real window size is known.
            Resize += (s, args) => AutoSizeColumns();
        }

        /// <summary>
        /// Distribute horizontal space so the link rows are readable. The other
        /// columns keep their widths; the Workbook column absorbs whatever's left.
        /// </summary>
        private void AutoSizeColumns()
        {
            try
            {
                // The single slide column fills the list, less a 4 px margin, with a floor of 120.
                _slideList.Columns[0].Width = Math.Max(120, _slideList.ClientSize.Width - 4);

                int fixedWidth = 0;
                for (int i = 0; i < _linksList.Columns.Count; i++)
                {
                    // Index 3 is hard-coded as Workbook, so the column order set in
                    // InitializeComponent must not change.
                    if (i == 3) continue; // Workbook column flexes
                    fixedWidth += _linksList.Columns[i].Width;
                }
                // Example: the other columns start at 52+72+140+160+80+124 = 628, so a 1000 px
                // client width gives spare = 1000 - 628 - 4 = 368.
                int spare = _linksList.ClientSize.Width - fixedWidth - 4;

                // At 150 or less the Workbook column keeps its current width and the list scrolls
                // horizontally instead.
                if (spare > 150)
                {
                    _linksList.Columns[3].Width = spare;
                }
            }
            catch (Exception) { }
        }

        // ----------------------------------------------------------------
        // Reload (the scan-once entry point)
        // ----------------------------------------------------------------

        public void ReloadLinks()
        {
            Cursor current = Cursor.Current;
            // The previous cursor is captured first and restored in the finally block, whether or
            // not the scan throws.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // A null result from the service is treated as a presentation with no links.
                _allLinks = Service.GetLinks(_presentation) ?? new List<LinkInfo>();
                sw.Stop();

                int linkingSlides = _allLinks.Select(l => l.SlideNumber).Distinct().Count();
                int cloudCount = _allLinks.Count(l => l.Status == LinkStatus.Cloud);
                int brokenCount = _allLinks.Count(l => l.Status == LinkStatus.Broken);
                string cloudPart = cloudCount > 0 ? $" · {cloudCount} cloud" : "";
                string brokenPart = brokenCount > 0 ? $" · {brokenCount} broken" : "";
                // Example: five links on three slides, none cloud and one broken, gives "5 link(s)
                // on 3 slide(s) · 1 broken".
                _summaryLabel.Text = $"{_allLinks.Count} link(s) on {linkingSlides} slide(s){cloudPart}{brokenPart}";
                _statusLabel.Text = $"Scanned in {sw.ElapsedMilliseconds:N0} ms.";
            }
            catch (Exception ex)
            {
                // On failure the cache is emptied, so the lists below show nothing rather than
                // stale rows.
                _allLinks = new List<LinkInfo>();
                _summaryLabel.Text = "";
                _statusLabel.Text = "Could not scan links: " + ex.Message;
            }
            finally
            {
                Cursor.Current = current;
            }

            // Runs outside the try so both lists are redrawn even after a failed scan; the slide
            // list goes first because ApplyFilter reads its selection.
            RebuildSlideList();
            ApplyFilter();
        }

        private void RebuildSlideList()
        {
            // Read before clearing so a rescan keeps the same slide selected if it still has
            // links; otherwise the fallback below selects 'All slides'.
            int selectedSlide = SelectedSlideFilter();

            _slideList.BeginUpdate();
            _slideList.Items.Clear();

            // Tag 0 marks the 'All slides' row, and SelectedSlideFilter treats 0 as no slide
            // filter.
            var all = new ListViewItem($"All slides ({_allLinks.Count})") { Tag = 0 };
            _slideList.Items.Add(all);

            var perSlide = _allLinks
                .GroupBy(l => l.SlideNumber)
                .OrderBy(g => g.Key);
            foreach (var g in perSlide)
            {
                int brokenOnThisSlide = g.Count(l => l.Status == LinkStatus.Broken);
                string flag = brokenOnThisSlide > 0 ? $"  ·  {brokenOnThisSlide} broken" : "";
                // Example text: "Slide 4   (3)  ·  1 broken" for three links with one broken.
                var item = new ListViewItem($"Slide {g.Key}   ({g.Count()}){flag}")
                {
                    Tag = g.Key
                };
                if (brokenOnThisSlide > 0)
                    item.ForeColor = Color.Firebrick;
                _slideList.Items.Add(item);
                if (g.Key == selectedSlide) item.Selected = true;
            }

            // Default selection: keep 'All slides' selected on first load. The
            // user can click a specific slide to narrow.
            if (_slideList.SelectedItems.Count == 0)
                all.Selected = true;
            _slideList.EndUpdate();
        }

        /// <summary>
        /// Returns 0 for no selection, for the 'All slides' row, or for a Tag that is not an int.
        /// </summary>
        private int SelectedSlideFilter()
        {
            if (_slideList.SelectedItems.Count == 0) return 0;
            return (_slideList.SelectedItems[0].Tag is int i) ? i : 0;
        }

        private void ApplyFilter()
        {
            int slideFilter = SelectedSlideFilter();
            // A missing combo selection is treated the same as "All statuses".
            string statusFilter = _statusFilterCombo.SelectedItem as string ?? "All statuses";

            IEnumerable<LinkInfo> filtered = _allLinks;
            if (slideFilter > 0) filtered = filtered.Where(l => l.SlideNumber == slideFilter);
            if (statusFilter != "All statuses")
                filtered = filtered.Where(l => l.Status.ToString() == statusFilter);

            var sorted = filtered
                .OrderBy(l => l.SlideNumber)
                .ThenBy(l => l.ShapeName)
                .ToList();

            _linksList.BeginUpdate();
            _linksList.Items.Clear();
            foreach (var link in sorted)
            {
                var item = new ListViewItem(link.SlideNumber.ToString());
                item.SubItems.Add(link.LinkType ?? "");
                item.SubItems.Add(link.ShapeName ?? "");
                item.SubItems.Add(link.SourceWorkbook ?? "");
                item.SubItems.Add(FormatRange(link));
                item.SubItems.Add(link.Status.ToString());
                // DateTime.MinValue is read as never refreshed and shown as a dash.
                item.SubItems.Add(link.LastRefreshed == DateTime.MinValue
                    ? "—"
                    : link.LastRefreshed.ToString("yyyy-MM-dd HH:mm"));
                // The row keeps its LinkInfo so SelectedLink and SelectedLinks can recover the
                // model without searching _allLinks.
                item.Tag = link;
                item.ForeColor = StatusColor(link.Status);
                if (!string.IsNullOrEmpty(link.ErrorMessage))
                    item.ToolTipText = link.ErrorMessage;
                _linksList.Items.Add(item);
            }
            // Tooltips on the list items (per-row error messages).
            _linksList.ShowItemToolTips = true;
            // ShowItemToolTips must be on for the per-row ToolTipText set above to appear.
            _linksList.EndUpdate();
        }

        /// <summary>
        /// Example: sheet "Data" and range "A1:C5" give "Data!A1:C5"; with no sheet only the range
        /// (or an empty string) is shown.
        /// </summary>
        private static string FormatRange(LinkInfo link)
        {
            if (string.IsNullOrEmpty(link.SourceSheet)) return link.SourceRange ?? "";
            if (string.IsNullOrEmpty(link.SourceRange)) return link.SourceSheet;
            return link.SourceSheet + "!" + link.SourceRange;
        }

        private static Color StatusColor(LinkStatus status)
        {
            switch (status)
            {
                case LinkStatus.Broken:   return Color.Firebrick;
                case LinkStatus.Cloud:    return AiReviewTheme.SteelBlue;
                // Valid and any other status fall through to the default body colour.
                case LinkStatus.Modified: return Color.FromArgb(176, 98, 0);
                default:                  return AiReviewTheme.BodyText;
            }
        }

        // ----------------------------------------------------------------
        // Row double-click handlers
        // ----------------------------------------------------------------

        private void SlideList_DoubleClick(object sender, EventArgs e)
        {
            int slide = SelectedSlideFilter();
            // Covers both the 'All slides' row and no selection, where there is no single slide to
            // jump to.
            if (slide <= 0) return;
            SafeService(svc => svc.GoToShape(slide, 0));
        }

        private void LinksList_DoubleClick(object sender, EventArgs e)
        {
            // Only the first selected row is used, even when several are selected.
            var link = SelectedLink();
            if (link == null) return;
            SafeService(svc => svc.GoToShape(link.SlideNumber, link.ShapeNumericId));
        }

        // ----------------------------------------------------------------
        // Action buttons (multi-select batched)
        // ----------------------------------------------------------------

        private LinkInfo SelectedLink()
        {
            if (_linksList.SelectedItems.Count == 0) return null;
            return _linksList.SelectedItems[0].Tag as LinkInfo;
        }

        private List<LinkInfo> SelectedLinks()
        {
            var result = new List<LinkInfo>();
            foreach (ListViewItem item in _linksList.SelectedItems)
                if (item.Tag is LinkInfo link) result.Add(link);
            return result;
        }

        /// <summary>
        /// Errors go to the footer status line instead of a message box, so a failed jump does not
        /// interrupt the user.
        /// </summary>
        private void SafeService(Action<LinkManagerService> action)
        {
            try { action(Service); }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
        }

        private void RefreshAll_Click(object sender, EventArgs e)
        {
            Cursor current = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            _statusLabel.Text = "Refreshing all links…";
            try
            {
                // Refreshes through the service first, then rescans; the scan-time message from
                // ReloadLinks is then overwritten by the success text.
                Service.RefreshAllLinks(_presentation);
                ReloadLinks();
                _statusLabel.Text = "All links refreshed.";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Refresh failed: " + ex.Message;
            }
            finally
            {
                Cursor.Current = current;
            }
        }

        private void RefreshSelected_Click(object sender, EventArgs e)
        {
            var selected = SelectedLinks();
            if (selected.Count == 0)
            {
                _statusLabel.Text = "Select one or more links first.";
                return;
            }

            // Dedupe by shape: several selected rows on the same shape trigger
            // only one refresh.
            var uniqueShapes = selected
                .Select(l => new { l.SlideNumber, l.ShapeNumericId })
                .Distinct()
                .ToList();

            Cursor current = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            _statusLabel.Text = $"Refreshing {uniqueShapes.Count} shape(s)…";
            int ok = 0;
            var errors = new List<string>();
            try
            {
                foreach (var key in uniqueShapes)
                {
                    string err = null;
                    try
                    {
                        // A null return counts as success and any other string is the failure
                        // reason; exceptions are turned into the same form, so one failing shape
                        // does not stop the loop.
                        err = Service.RefreshLinkById(_presentation,
                            key.SlideNumber, key.ShapeNumericId);
                    }
                    catch (Exception ex) { err = ex.Message; }

                    if (err == null) ok++;
                    else errors.Add($"Slide {key.SlideNumber}: {err}");
                }
            }
            finally
            {
                Cursor.Current = current;
            }

            // The rescan runs after the cursor is restored, then the status line is replaced with
            // the outcome of this batch.
            ReloadLinks();
            // Example: three shapes with one failure gives "Refreshed 2 shape(s) · 1 failed —
            // Slide 5: …"; only the first error is shown.
            _statusLabel.Text = errors.Count == 0
                ? $"Refreshed {ok} shape(s)."
                : $"Refreshed {ok} shape(s) · {errors.Count} failed — {errors[0]}";
        }

        private void BreakLink_Click(object sender, EventArgs e)
        {
            var selected = SelectedLinks();
            if (selected.Count == 0)
            {
                _statusLabel.Text = "Select one or more links first.";
                return;
            }

            var uniqueShapes = selected
                .Select(l => new { l.SlideNumber, l.ShapeNumericId })
                .Distinct()
                .ToList();

            // The prompt counts unique shapes, not selected rows, matching the number of break
            // calls made below.
            var confirm = MessageBox.Show(
                $"Remove the link from {uniqueShapes.Count} shape(s)?\n\n" +
                "The shapes stay on their slides; they just stop being linked to Excel.",
                "Break Link",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            // Any answer other than Yes, including closing the box, cancels without touching the
            // links.
            if (confirm != DialogResult.Yes) return;

            int ok = 0;
            var errors = new List<string>();
            foreach (var key in uniqueShapes)
            {
                string err = null;
                try
                {
                    err = Service.BreakLinkById(_presentation,
                        key.SlideNumber, key.ShapeNumericId);
                }
                catch (Exception ex) { err = ex.Message; }
                if (err == null) ok++;
                else errors.Add(err);
            }

            // Rescan so the broken-off shapes drop out of the cached list and the counts.
            ReloadLinks();
            _statusLabel.Text = errors.Count == 0
                ? $"Broke {ok} link(s)."
                : $"Broke {ok} link(s) · {errors.Count} failed — {errors[0]}";
        }
    }
}
