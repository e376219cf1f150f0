using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velrinex.PowerPoint.DeckCheck.Checks;
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Fixes;
using Velrinex.PowerPoint.DeckCheck.Snapshot;
using Velrinex.PowerPoint.Models;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.DeckCheck.UI
{
    /// <summary>
    /// Non-modal tool window — 390px wide by default, placed near the right
    /// edge of the screen. 44px top bar (refresh + view toggle + search +
    /// gear) + a single content area that swaps between the issues list, the
    /// colour inventory and the settings view.
    /// </summary>
    public sealed class DeckCheckPanelForm : Form
    {
        /// <summary>
        /// Default width used when the saved config holds no positive width; also feeds the
        /// first-run right-edge placement.
        /// </summary>
        private const int PanelWidth = 390;

        private readonly PowerPointApp.Presentation _presentation;
        private readonly DeckCheckConfig _config;
        private readonly CheckRegistry _registry;
        private readonly CheckDispatcher _dispatcher;
        private readonly DeckSnapshotService _snapshotService;

        /// <summary>
        /// Set as soon as the snapshot is built, before the checks run, so the colours view can
        /// show it even if the run is cancelled afterwards.
        /// </summary>
        private DeckSnapshot _currentSnapshot;
        /// <summary>
        /// Replaced on every run; clicking Run Check while a run is active cancels the current
        /// token instead of starting a second run.
        /// </summary>
        private CancellationTokenSource _analyzeCts;
        private bool _isAnalyzing;

        // Controls
        private DeckCheckTopBar _topBar;
        private Panel _contentHost;
        private ResultsView _resultsView;
        private SettingsView _settingsView;
        private ColorInventoryView _colorsView;
        private ProgressOverlay _progressOverlay;

        // Colors view caches the most recent snapshot so toggling between tabs
        // doesn't force a full re-analysis.

        private const string HighlightTag = "FT_DeckCheckHighlight";

        /// <summary>
        /// Mutated in place by fix, fix-all and dismiss; only a new Run Check replaces the whole
        /// list.
        /// </summary>
        private List<DeckCheckResult> _currentResults = new List<DeckCheckResult>();
        /// <summary>
        /// Must be one of "issues", "colors" or "settings"; ShowView and RefreshCurrentView compare
        /// these exact strings.
        /// </summary>
        private string _viewMode = "issues"; // "issues" | "colors" | "settings"
        private string _searchText = string.Empty;

        public DeckCheckPanelForm(PowerPointApp.Presentation presentation)
        {
            // Every navigation, highlight and fix works on this presentation, so a null one fails
            // here rather than later.
            _presentation = presentation ?? throw new ArgumentNullException("presentation");
            _config = DeckCheckConfig.Load();
            _registry = DeckCheckRegistrations.CreateDefault();
            _dispatcher = new CheckDispatcher(_registry);
            _snapshotService = new DeckSnapshotService();

            // Fix providers go into a process-wide registry keyed by rule id, so a later
            // registration for the same rule id replaces an earlier one.
            TextFixRegistrations.RegisterAll();
            Phase3FixRegistrations.RegisterAll();
            PropertyFixRegistrations.RegisterAll();

            InitializeForm();
            BuildControls();
            ShowView("issues");
            // Clear any highlights left over from a previous session.
            try { RemoveAllHighlights(); } catch { }
            // No automatic check on open — user must click Run Check.
        }

        private void InitializeForm()
        {
            Text = "Deck Check";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimumSize = new Size(340, 400);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            DoubleBuffered = true;
            TopMost = true;

            // Size and position come from the saved config — defaults to the
            // last window the user sized/moved. On first run we fall back to
            // the hard-coded right-edge-docked default.
            int w = _config.WindowWidth > 0 ? _config.WindowWidth : PanelWidth;
            // Zero or negative saved sizes mean "not saved yet"; MinimumSize is then enforced on
            // top, so 200x300 saved becomes 340x400.
            int h = _config.WindowHeight > 0 ? _config.WindowHeight : 720;
            Width = Math.Max(MinimumSize.Width, w);
            Height = Math.Max(MinimumSize.Height, h);
            try
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                int left, top;
                // A saved position of exactly (0,0) counts as "never saved" and falls back to the
                // right-edge default.
                if (_config.WindowLeft != 0 || _config.WindowTop != 0)
                {
                    left = _config.WindowLeft;
                    top = _config.WindowTop;
                }
                else
                {
                    // Default placement: 20px in from the right edge and 100px below the top, e.g.
                    // a 1920-wide work area and 390 width gives left 1510.
                    left = wa.Right - Width - 20;
                    top = wa.Top + 100;
                }
                // Clamps into the primary screen's working area so a position saved on a monitor
                // that is gone cannot leave the window off-screen.
                left = Math.Max(wa.Left, Math.Min(left, wa.Right - Width));
                top = Math.Max(wa.Top, Math.Min(top, wa.Bottom - Height));
                Location = new Point(left, top);
            }
            catch { }
        }

        private void BuildControls()
        {
            _topBar = new DeckCheckTopBar
            {
                Dock = DockStyle.Top,
                Height = 44,
                Config = _config
            };
            _topBar.RefreshClicked += (s, e) => StartAnalyze();
            _topBar.ViewToggleChanged += (s, issuesNotColors) =>
                ShowView(issuesNotColors ? "issues" : "colors");
            _topBar.SearchChanged += (s, text) =>
            {
                _searchText = text ?? string.Empty;
                RefreshCurrentView();
            };
            _topBar.SeverityFilterChanged += (s, e) =>
            {
                _config.Save();
                RefreshCurrentView();
            };
            _topBar.GearClicked += (s, e) =>
                ShowView(_viewMode == "settings" ? "issues" : "settings");

            _contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0)
            };

            _resultsView = new ResultsView
            {
                Dock = DockStyle.Fill,
                Visible = false
            };
            _resultsView.NavigateRequested += ResultsView_NavigateRequested;
            _resultsView.FixRequested += ResultsView_FixRequested;
            _resultsView.DismissRequested += ResultsView_DismissRequested;

            _settingsView = new SettingsView
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Config = _config
            };
            _settingsView.CloseRequested += (s, e) => ShowView("issues");
            _settingsView.ConfigChanged += (s, e) => _config.Save();
            _settingsView.ResetRequested += (s, e) =>
            {
                _config.ResetToDefaults();
                _config.Save();
                _settingsView.ReloadFromConfig();
                _topBar.RefreshFromConfig();
            };

            _colorsView = new ColorInventoryView
            {
                Dock = DockStyle.Fill,
                Visible = false
            };
            _colorsView.NavigateRequested += ColorsView_NavigateRequested;

            _contentHost.Controls.Add(_resultsView);
            _contentHost.Controls.Add(_settingsView);
            _contentHost.Controls.Add(_colorsView);

            // Progress overlay - fills the content host, drawn on top while analyzing.
            _progressOverlay = new ProgressOverlay { Dock = DockStyle.Fill, Visible = false };
            _contentHost.Controls.Add(_progressOverlay);

            // The fill panel is added before the top-docked bar; WinForms docks later-added
            // controls first, so the bar claims the top 44px and the content fills the rest.
            Controls.Add(_contentHost);
            Controls.Add(_topBar);
        }

        private void ShowView(string mode)
        {
            _viewMode = mode;
            _resultsView.Visible = mode == "issues";
            _settingsView.Visible = mode == "settings";
            _colorsView.Visible = mode == "colors";
            _topBar.SetActiveView(mode);

            if (mode == "settings")
            {
                _settingsView.ReloadFromConfig();
            }
            else if (mode == "colors")
            {
                // Populate receives null until the first Run Check has built a snapshot.
                _colorsView.Populate(_currentSnapshot);
            }
        }

        private void RefreshCurrentView()
        {
            if (_viewMode == "issues")
                _resultsView.Populate(FilterResults(_currentResults), _searchText);
            else if (_viewMode == "colors")
                _colorsView.Populate(_currentSnapshot);
        }

        private List<DeckCheckResult> FilterResults(List<DeckCheckResult> results)
        {
            IEnumerable<DeckCheckResult> filtered = results;
            // The severity filter applies before the search text, and the search is skipped for
            // whitespace-only input.
            filtered = filtered.Where(r => _config.ShouldShowSeverity(r.Severity));
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                string needle = _searchText.Trim();
                // Case-insensitive substring match on rule name, description or shape name; a null
                // field simply does not match.
                filtered = filtered.Where(r =>
                    (r.RuleName?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (r.Description?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (r.ShapeName?.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            return filtered.ToList();
        }

        // ----- Run Check -----

        private async void StartAnalyze()
        {
            // A second click while running acts as Cancel; the token is checked inside Build and
            // RunAll, and the resulting OperationCanceledException is caught below.
            if (_isAnalyzing) { _analyzeCts?.Cancel(); return; }
            _isAnalyzing = true;
            _analyzeCts = new CancellationTokenSource();

            // Show the loader overlay on top of the content host.
            _progressOverlay.Reset();
            _progressOverlay.Visible = true;
            _progressOverlay.BringToFront();
            // The results list stays hidden while the overlay shows; the finally block restores
            // whichever view is current.
            _resultsView.Visible = false;

            // Strip any highlights left over from a previous analysis run.
            RemoveAllHighlights();

            try
            {
                await RunAnalyzeAsync(_analyzeCts.Token);
            }
            catch (OperationCanceledException) { /* user cancelled */ }
            catch (Exception ex)
            {
                try { MessageBox.Show(this, "Analysis failed: " + ex.Message, "Deck Check", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                catch { /* swallow */ }
            }
            finally
            {
                // Cleared in finally so a failed or cancelled run never leaves the button stuck in
                // cancel mode.
                _isAnalyzing = false;
                try
                {
                    _progressOverlay.Visible = false;
                    ShowView(_viewMode); // restore the requested view
                    RefreshCurrentView();
                }
                catch { /* swallow */ }
            }
        }

        private async Task RunAnalyzeAsync(CancellationToken cancellationToken)
        {
            // Captured before Task.Run, because on the worker thread there is no UI context to
            // post dispatch progress back to.
            SynchronizationContext uiSync = SynchronizationContext.Current;

            var snapshotProgress = new Progress<DeckSnapshotService.Progress>(p =>
            {
                // DeckSnapshotService.Progress exposes CompletedSlides/TotalSlides
                // so we can give the user a meaningful "x of y" readout while the
                // per-slide snapshot is being built. Progress<T> callbacks fire on
                // the context captured at construction (the UI thread), so the
                // overlay setters work directly.
                _progressOverlay.SetText(string.Format("Checking slide {0} of {1}", p.CompletedSlides, p.TotalSlides));
                // Integer percent, e.g. 3 of 8 slides gives 300/8 = 37; the guard avoids dividing
                // by zero on an empty deck.
                _progressOverlay.SetPercent(p.TotalSlides > 0 ? (p.CompletedSlides * 100 / p.TotalSlides) : 0);
            });
            // Build runs synchronously on the UI thread, since it reads PowerPoint COM objects;
            // only the rule dispatch below moves to a worker thread.
            DeckSnapshot snapshot = _snapshotService.Build(_presentation, snapshotProgress, cancellationToken);
            _currentSnapshot = snapshot;

            // Yields once so queued progress updates can paint before the checks start.
            await Task.Yield(); // render between phases

            List<DeckCheckResult> results = await Task.Run(() =>
            {
                var dispatchProgress = new Progress<CheckDispatcher.DispatchProgress>(p =>
                {
                    uiSync?.Post(_ => _progressOverlay.SetText("Running " + p.CurrentRule + "..."), null);
                });
                return _dispatcher.RunAll(snapshot, _config, dispatchProgress, cancellationToken);
            }, cancellationToken);

            // Attach fixes.
            foreach (DeckCheckResult r in results)
            {
                IFixProvider provider = FixProviderRegistry.Get(r.RuleId);
                if (provider == null) continue;
                try
                {
                    // Fixes are materialized once per run; a provider throwing for one finding
                    // leaves that finding without FixActions and does not stop the others.
                    r.FixActions = new List<FixAction>(provider.GetFixes(r));
                }
                catch (Exception) { /* per-finding fix assembly failure shouldn't sink the run */ }
            }

            // Assigned only after a full successful run; a cancel or failure keeps the previous
            // results.
            _currentResults = results;
        }

        // ----- Results-driven actions -----

        private void ResultsView_NavigateRequested(object sender, DeckCheckResult result)
        {
            try
            {
                // Slide numbers are 1-based; zero or negative means the finding has no slide to go
                // to.
                if (result == null || result.SlideNumber <= 0) return;
                _presentation.Application.ActiveWindow.View.GotoSlide(result.SlideNumber);
                SelectShapeForResult(result);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Selects the offending shape in PowerPoint and, if the finding carries a
        /// character range, refines the selection to that text segment.
        /// </summary>
        private void SelectShapeForResult(DeckCheckResult result)
        {
            if (string.IsNullOrEmpty(result.ShapeId)) return;
            try
            {
                // ShapeId is read as "<something>.<1-based shape index>"; only the second segment
                // is used, and an unparseable id leaves the slide shown with nothing selected.
                string[] parts = result.ShapeId.Split('.');
                if (parts.Length < 2) return;
                int shapeIndex;
                if (!int.TryParse(parts[1], out shapeIndex)) return;

                PowerPointApp.Slide slide = _presentation.Slides[result.SlideNumber];

                // Remove any Deck Check outline already drawn on other shapes
                // before we highlight the new target.
                RemoveHighlightsFromSlide(slide);

                // Checked after the old highlights are deleted, against the slide's shape count at
                // that point.
                if (shapeIndex < 1 || shapeIndex > slide.Shapes.Count) return;

                PowerPointApp.Shape target = slide.Shapes[shapeIndex];
                // Selected before the outline is added, so the selection stays on the real shape
                // rather than the new rectangle.
                target.Select(Microsoft.Office.Core.MsoTriState.msoTrue);

                // Draw a red-outlined rectangle around the shape so the user
                // can see at a glance which shape is being shown.
                DrawHighlightAroundShape(slide, target);

                // If the result points at a specific text range inside the shape,
                // narrow the selection to just that text.
                SelectTextRangeIfAny(target, result);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If the result carries a character range, narrows the PowerPoint
        /// selection to that range inside the target shape's text frame.
        /// </summary>
        private void SelectTextRangeIfAny(PowerPointApp.Shape shape, DeckCheckResult result)
        {
            if (result?.TextRange == null || result.TextRange.Length <= 0) return;
            try
            {
                if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) return;
                // Start is passed straight to the 1-based Characters call; a range outside the
                // text throws and is swallowed, leaving the whole shape selected.
                shape.TextFrame2.TextRange.get_Characters(result.TextRange.StartChar,
                    result.TextRange.Length).Select();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overlay an empty rectangle with a dashed red outline around the
        /// target shape so the user always sees which shape is being shown.
        /// </summary>
        private void DrawHighlightAroundShape(PowerPointApp.Slide slide, PowerPointApp.Shape target)
        {
            try
            {
                // Pads the outline 6pt on every side, e.g. a 100x50 shape at (10,20) gets a 112x62
                // rectangle at (4,14).
                float left = target.Left - 6;
                float top = target.Top - 6;
                float width = target.Width + 12;
                float height = target.Height + 12;

                PowerPointApp.Shape ghost = slide.Shapes.AddShape(
                    Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                    left, top, width, height);
                ghost.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                ghost.Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                ghost.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(
                    System.Drawing.Color.FromArgb(220, 50, 50));
                ghost.Line.Weight = 2.5f;
                ghost.Line.DashStyle = Microsoft.Office.Core.MsoLineDashStyle.msoLineDash;
                // Both the alt-text marker and the Name let the cleanup sweep find this shape;
                // either one alone is enough for removal.
                ghost.AlternativeText = "__VelrinexIgnore__ FT_DeckCheckHighlight";
                ghost.Name = HighlightTag;
                ghost.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoBringToFront);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Remove any Deck Check highlight rectangles from a specific slide.
        /// </summary>
        private void RemoveHighlightsFromSlide(PowerPointApp.Slide slide)
        {
            try
            {
                // Iterates backwards so deleting a shape does not shift the indexes still to be
                // visited.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    try
                    {
                        PowerPointApp.Shape shp = slide.Shapes[i];
                        // Matches any shape whose alt text contains the tag, including a user's
                        // own shape marked that way.
                        if ((shp.AlternativeText ?? string.Empty).Contains(HighlightTag)
                            || shp.Name == HighlightTag)
                        {
                            shp.Delete();
                        }
                    }
                    catch { /* per-shape best-effort */ }
                }
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Sweep every slide and remove any Deck Check highlight shapes.
        /// </summary>
        private void RemoveAllHighlights()
        {
            try
            {
                for (int s = 1; s <= _presentation.Slides.Count; s++)
                {
                    try { RemoveHighlightsFromSlide(_presentation.Slides[s]); }
                    catch { /* per-slide best-effort */ }
                }
            }
            catch { /* swallow */ }
        }

        private void ResultsView_FixRequested(object sender, FixInvocation inv)
        {
            if (inv?.Action == null || inv.Result == null) return;
            try
            {
                // The action itself is responsible for whatever PowerPoint writes it
                // needs to do; we pass the live presentation as the "target" so a
                // single-shape, slide-level, or custom-layout edit can all be
                // expressed as the same IFixProvider shape.
                inv.Action.Action?.Invoke(_presentation);

                // Drop from the dirty set so the user sees the row clear; the next
                // explicit Run Check rebuilds everything from scratch.
                _currentResults.Remove(inv.Result);

                // Offer to apply the same fix to any other findings of the same
                // rule. Only offer when there really are similar ones left in the
                // current result set.
                string ruleId = inv.Result.RuleId;
                string actionLabel = inv.Action.Label;
                // Similarity is only the rule id; each similar finding later gets its own fix
                // list, matched by the label of the fix just applied.
                List<DeckCheckResult> similar = _currentResults.Where(r => r.RuleId == ruleId).ToList();
                if (similar.Count > 0)
                {
                    DialogResult ans = MessageBox.Show(this,
                        string.Format("Do you want to apply this fix to {0} similar error(s)?", similar.Count),
                        "Deck Check", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (ans == DialogResult.Yes)
                        ApplyFixToAllSimilar(ruleId, actionLabel, similar);
                }

                RefreshCurrentView();
            }
            catch (Exception ex)
            {
                // Fixes applied before the failure stay applied; their rows are already gone from
                // the list.
                MessageBox.Show(this, "Fix failed: " + ex.Message, "Deck Check", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// For every result in <paramref name="similar"/>, rebuild that
        /// result's fix list, find the matching fix by label, and invoke it
        /// if available. Results whose rebuilt fix list lacks the label are
        /// skipped (and counted in the tally). The affected results are
        /// removed from the dirty set.
        /// </summary>
        private void ApplyFixToAllSimilar(string ruleId, string label, List<DeckCheckResult> similar)
        {
            IFixProvider provider = FixProviderRegistry.Get(ruleId);
            if (provider == null) return;

            int fixed_ = 0;
            int skipped = 0;
            foreach (DeckCheckResult r in similar)
            {
                try
                {
                    // Fixes are rebuilt per finding so each action closes over that finding's own
                    // slide, shape and text range.
                    IEnumerable<FixAction> actions = provider.GetFixes(r);
                    FixAction match = null;
                    foreach (FixAction a in actions)
                        if (string.Equals(a.Label, label, StringComparison.Ordinal)) { match = a; break; }
                    if (match?.Action == null) { skipped++; continue; }
                    match.Action(_presentation);
                    _currentResults.Remove(r);
                    fixed_++;
                }
                catch (Exception)
                {
                    skipped++;
                }
            }

            if (skipped > 0)
                MessageBox.Show(this,
                    string.Format("Applied to {0} of {1} findings. {2} could not be fixed automatically.",
                        fixed_, fixed_ + skipped, skipped),
                    "Deck Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ResultsView_DismissRequested(object sender, DeckCheckResult result)
        {
            if (result == null) return;
            // Dismiss is session-only: it removes the row from the current
            // result set.
            _currentResults.Remove(result);
            RefreshCurrentView();
        }

        private void ColorsView_NavigateRequested(object sender, ColorLocationNavigation nav)
        {
            try
            {
                if (nav == null || nav.SlideIndex <= 0) return;
                _presentation.Application.ActiveWindow.View.GotoSlide(nav.SlideIndex);
                // Build a synthetic result so the select + draw-highlight
                // path can share the same code as every other navigation.
                var stub = new DeckCheckResult
                {
                    SlideNumber = nav.SlideIndex,
                    ShapeId = nav.ShapeId ?? string.Empty,
                    ShapeName = nav.ShapeName ?? string.Empty
                };
                SelectShapeForResult(stub);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The sweep in OnFormClosed repeats this, but doing it here
            // too guarantees cleanup even on ungraceful teardown paths.
            try { RemoveAllHighlights(); } catch { }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                // Settings is never saved as the view to reopen; it maps back to issues.
                _config.ViewMode = _viewMode == "settings" ? "issues" : _viewMode;
                // Persist size + position using RestoreBounds so a maximised
                // window doesn't save the full-screen bounds.
                Rectangle r = WindowState == FormWindowState.Normal
                    ? Bounds
                    : RestoreBounds;
                _config.WindowWidth = r.Width;
                _config.WindowHeight = r.Height;
                _config.WindowLeft = r.X;
                _config.WindowTop = r.Y;
                _config.Save();
            }
            catch { /* persistence is best-effort */ }

            // Remove the red-outline highlights so the edited deck doesn't
            // carry around our override artifacts after the panel closes.
            try { RemoveAllHighlights(); } catch { /* swallow */ }
            base.OnFormClosed(e);
        }
    }
}
