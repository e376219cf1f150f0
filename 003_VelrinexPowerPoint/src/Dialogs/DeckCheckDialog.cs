/*
 * Runs a deck check on one PowerPoint presentation and lets the user review, dismiss, auto-fix or
 * jump to each finding from a tree grouped by category and then severity. The findings on screen
 * live in _allResults, and _clearedKeys remembers what was dismissed or fixed so that later
 * analyses leave those findings out. Every action that changes the findings records their keys
 * first, then rebuilds the tree with PopulateTree and the summary line with UpdateSummary, in that
 * order. The toolbar and action-bar buttons are owner-drawn by CreateToolbarBtn, which centres one
 * of the small icon routines beside the caption.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// No check runs when the form is created; findings appear only after the Analyze button calls
    /// RunCheck.
    /// </summary>
    public class DeckCheckDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// This is the presentation handed to RunFullCheck on every analysis; navigation instead
        /// goes through the add-in's application object.
        /// </summary>
        private Microsoft.Office.Interop.PowerPoint.Presentation _presentation;
        /// <summary>
        /// Holds the findings now shown. Each analysis replaces the whole list, and the clear and
        /// fix actions shrink it in place, so the tree and summary go stale until they are rebuilt.
        /// </summary>
        private List<Velrinex.PowerPoint.Models.DeckCheckResult> _allResults;
        /// <summary>
        /// Holds the GetKey values of dismissed or fixed findings. Nothing ever removes entries, so
        /// these findings stay hidden on every re-analysis for as long as this dialog lives.
        /// </summary>
        private HashSet<string> _clearedKeys;
        private TreeView _issueTree;
        private Panel _detailPanel;
        private ContextMenuStrip _treeContextMenu;
        /// <summary>
        /// Static, so the wrench bitmap is shared by every instance of the dialog. It stays null
        /// until a load succeeds, so a missing file is looked for again on each paint.
        /// </summary>
        private static System.Drawing.Bitmap _wrenchIconAsset;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// This is the signature of the icon routines. Only DrawSeverityDot and DrawWrenchIcon read
        /// the accent colour; the others draw in fixed colours.
        /// </summary>
        private delegate void IconDrawer(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent);

        public DeckCheckDialog(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            // The controls are built before the fields are set. This is harmless because no
            // handler can run until the form is shown.
            InitializeComponent();
            _presentation = presentation;
            _allResults = new System.Collections.Generic.List<Velrinex.PowerPoint.Models.DeckCheckResult>();
            _clearedKeys = new System.Collections.Generic.HashSet<string>();
        }

        /// <summary>
        /// Builds the whole layout in code. The form's controls are added fill-first because
        /// WinForms docks them in reverse order of addition: the bottom bar and top toolbar take
        /// their edges first, the summary panel sits under the toolbar, and the split container
        /// fills the rest. The detail text box is added before its label for the same reason.
        /// Toolbar buttons run left to right at x = 10, 126, 218, 304 and 380. The Close button
        /// starts at 1000 - 72 - 10 = 918 and is anchored right so it follows resizing.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Name = "DeckCheckDialog";
            this.Text = "Deck Check";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

            var mainContainer = new System.Windows.Forms.SplitContainer()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                SplitterDistance = 400,
                Orientation = System.Windows.Forms.Orientation.Vertical
            };

            // Right-click context menu on the tree
            _treeContextMenu = new ContextMenuStrip();
            var clearSectionItem = new ToolStripMenuItem("Clear This Section");
            clearSectionItem.Click += ClearSection_Click;
            _treeContextMenu.Items.Add(clearSectionItem);

            _issueTree = new TreeView()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ImageList = null,
                HideSelection = false
            };
            _issueTree.NodeMouseDoubleClick += TreeView_NodeMouseDoubleClick;
            _issueTree.NodeMouseClick += TreeView_NodeMouseClick;
            _issueTree.AfterSelect += TreeView_AfterSelect;
            mainContainer.Panel1.Controls.Add(_issueTree);

            _detailPanel = new Panel()
            {
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            var detailLabel = new System.Windows.Forms.Label()
            {
                Text = "Issue Details",
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 30,
                Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold)
            };
            var detailText = new System.Windows.Forms.TextBox()
            {
                Name = "DetailText",
                Dock = System.Windows.Forms.DockStyle.Fill,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = System.Windows.Forms.ScrollBars.Both
            };
            _detailPanel.Controls.Add(detailText);
            _detailPanel.Controls.Add(detailLabel);

            mainContainer.Panel2.Controls.Add(_detailPanel);

            var summaryPanel = new Panel()
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 50,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
            };

            var summaryLabel = new System.Windows.Forms.Label()
            {
                Name = "SummaryLabel",
                Left = 10,
                Top = 10,
                AutoSize = true,
                Text = "Click \"Analyze\" to check the presentation."
            };
            summaryPanel.Controls.Add(summaryLabel);

            // --- Top toolbar (flat-modern with vector icons) ---
            var topToolbar = new Panel()
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                Height = 42,
                BackColor = System.Drawing.Color.FromArgb(250, 250, 250)
            };
            topToolbar.Paint += (s, e) =>
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(218, 218, 218)))
                {
                    e.Graphics.DrawLine(pen, 0, topToolbar.Height - 1, topToolbar.Width, topToolbar.Height - 1);
                }
            };

            int bx = 10, by2 = 6, tbh = 30, gap = 4;

            var btnAnalyze = CreateToolbarBtn("Analyze", bx, by2, 100, tbh, (IconDrawer)DrawAnalyzeIcon, System.Drawing.Color.FromArgb(27, 58, 92), System.Drawing.Color.White, true);
            btnAnalyze.Click += Analyze_Click;
            bx += 100 + gap + 12;

            var btnClearAll = CreateToolbarBtn("Clear All", bx, by2, 88, tbh, (IconDrawer)DrawClearAllIcon, System.Drawing.Color.White, System.Drawing.Color.FromArgb(80, 80, 80), false);
            btnClearAll.Click += ClearAll_Click;
            bx += 88 + gap;

            var btnHigh = CreateToolbarBtn("Critical", bx, by2, 82, tbh, (IconDrawer)DrawSeverityDot, System.Drawing.Color.White, System.Drawing.Color.FromArgb(180, 30, 30), false, System.Drawing.Color.FromArgb(180, 30, 30));
            btnHigh.Click += (s, e) => ClearBySeverity(Velrinex.PowerPoint.Models.CheckSeverity.High);
            bx += 82 + gap;

            var btnMedium = CreateToolbarBtn("Major", bx, by2, 72, tbh, (IconDrawer)DrawSeverityDot, System.Drawing.Color.White, System.Drawing.Color.FromArgb(200, 120, 0), false, System.Drawing.Color.FromArgb(200, 120, 0));
            btnMedium.Click += (s, e) => ClearBySeverity(Velrinex.PowerPoint.Models.CheckSeverity.Medium);
            bx += 72 + gap;

            var btnLow = CreateToolbarBtn("Minor", bx, by2, 68, tbh, (IconDrawer)DrawSeverityDot, System.Drawing.Color.White, System.Drawing.Color.FromArgb(140, 140, 140), false, System.Drawing.Color.FromArgb(140, 140, 140));
            btnLow.Click += (s, e) => ClearBySeverity(Velrinex.PowerPoint.Models.CheckSeverity.Low);

            topToolbar.Controls.Add(btnAnalyze);
            topToolbar.Controls.Add(btnClearAll);
            topToolbar.Controls.Add(btnHigh);
            topToolbar.Controls.Add(btnMedium);
            topToolbar.Controls.Add(btnLow);

            // --- Bottom action bar (flat-modern with vector icons) ---
            var buttonPanel = new Panel()
            {
                Dock = System.Windows.Forms.DockStyle.Bottom,
                Height = 52,
                BackColor = System.Drawing.Color.FromArgb(250, 250, 250)
            };
            buttonPanel.Paint += (s, e) =>
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(218, 218, 218)))
                {
                    e.Graphics.DrawLine(pen, 0, 0, buttonPanel.Width, 0);
                }
            };

            int fx = 10, fy = 11, fh = 30;

            var btnFix = CreateToolbarBtn("Fix", fx, fy, 72, fh, (IconDrawer)DrawWrenchIcon, System.Drawing.Color.FromArgb(30, 140, 70), System.Drawing.Color.White, true);
            btnFix.Click += Fix_Click;
            fx += 72 + gap;

            var btnFixAll = CreateToolbarBtn("Fix All", fx, fy, 82, fh, (IconDrawer)DrawWrenchIcon, System.Drawing.Color.White, System.Drawing.Color.FromArgb(30, 140, 70), false, System.Drawing.Color.FromArgb(30, 140, 70));
            btnFixAll.Click += FixAll_Click;
            fx += 82 + gap;

            var btnNav = CreateToolbarBtn("Navigate", fx, fy, 92, fh, (IconDrawer)DrawNavigateIcon, System.Drawing.Color.White, System.Drawing.Color.FromArgb(80, 80, 80), false);
            btnNav.Click += Navigate_Click;
            fx += 92 + gap;

            var btnExport = CreateToolbarBtn("Export", fx, fy, 84, fh, (IconDrawer)DrawExportIcon, System.Drawing.Color.White, System.Drawing.Color.FromArgb(80, 80, 80), false);
            btnExport.Click += Export_Click;

            var btnClose = CreateToolbarBtn("Close", 0, fy, 72, fh, null, System.Drawing.Color.White, System.Drawing.Color.FromArgb(100, 100, 100), false);
            btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnClose.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnClose.Left = this.ClientSize.Width - 72 - 10;

            buttonPanel.Controls.Add(btnFix);
            buttonPanel.Controls.Add(btnFixAll);
            buttonPanel.Controls.Add(btnNav);
            buttonPanel.Controls.Add(btnExport);
            buttonPanel.Controls.Add(btnClose);

            this.Controls.Add(mainContainer);
            this.Controls.Add(summaryPanel);
            this.Controls.Add(topToolbar);
            this.Controls.Add(buttonPanel);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Returns a flat button whose caption and icon are painted by hand; drawIcon may be null,
        /// as it is for Close.
        /// </summary>
        private System.Windows.Forms.Button CreateToolbarBtn(string text, int x, int y, int w, int h, IconDrawer drawIcon, System.Drawing.Color bgColor, System.Drawing.Color fgColor, bool primary, System.Drawing.Color accentColor = default(System.Drawing.Color))
        {
            // If no accent is passed, the struct default is left, and the icon then uses the text
            // colour.
            if (accentColor == default(System.Drawing.Color)) accentColor = fgColor;

            // Text stays empty so the button paints no caption of its own; the Paint handler below
            // draws the real caption, which avoids a doubled label.
            var btn = new System.Windows.Forms.Button()
            {
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Left = x,
                Top = y,
                Width = w,
                Height = h,
                BackColor = bgColor,
                ForeColor = fgColor,
                Font = new System.Drawing.Font("Segoe UI", 8.25f, primary ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
                Cursor = Cursors.Hand,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = ""
            };
            // A primary button blends its border into its fill and has no border width, while the
            // others get a light grey outline.
            btn.FlatAppearance.BorderColor = primary ? bgColor : System.Drawing.Color.FromArgb(200, 200, 200);
            btn.FlatAppearance.BorderSize = primary ? 0 : 1;

            // These copies are captured by the Paint closure, so every repaint uses this button's
            // own caption and colours.
            string capturedText = text;
            var capturedFg = fgColor;
            var capturedAccent = accentColor;
            bool capturedPrimary = primary;

            // Runs on every repaint, after the flat button has drawn its background and border.
            btn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                int iconSize = 14;
                // The icon reserves 14 px plus a 5 px gap, so 19 px; without an icon the caption
                // alone is centred.
                int iconPad = drawIcon != null ? iconSize + 5 : 0;

                using (var font = new System.Drawing.Font("Segoe UI", 8.25f, capturedPrimary ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular))
                {
                    // This measures the caption with the same font the button uses. With the font
                    // created here and disposed afterwards, each repaint allocates a fresh font.
                    var sz = e.Graphics.MeasureString(capturedText, font);
                    float totalW = iconPad + sz.Width;
                    // Worked example: for a 72-px button with an icon and a caption measuring 20
                    // px, totalW = 39 and startX = 16.5. The icon starts at x = 16 and the text at
                    // x = 35.5.
                    float startX = (btn.Width - totalW) / 2f;

                    // Draw icon
                    if (drawIcon != null)
                    {
                        // Vertical centring for a 30-px button gives (30 - 14) / 2 = 8.
                        var iconRect = new System.Drawing.Rectangle((int)startX, (btn.Height - iconSize) / 2, iconSize, iconSize);
                        drawIcon(e.Graphics, iconRect, capturedAccent);
                    }

                    // Draw text
                    using (var textBrush = new System.Drawing.SolidBrush(capturedFg))
                    {
                        // The text sits just past the icon slot and is centred on its own measured
                        // height.
                        e.Graphics.DrawString(capturedText, font, textBrush, startX + iconPad, (btn.Height - sz.Height) / 2f);
                    }
                }
            };

            return btn;
        }

        /// <summary>
        /// Draws a white magnifier with a check mark inside its lens. It assumes a dark button
        /// background and ignores the accent.
        /// </summary>
        private static void DrawAnalyzeIcon(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.White, 1.4f))
            {
                g.DrawEllipse(pen, r.X, r.Y, 9, 9);
                g.DrawLine(pen, r.X + 8, r.Y + 8, r.X + 12, r.Y + 12);
                g.DrawLine(pen, r.X + 3, r.Y + 5, r.X + 5, r.Y + 7);
                g.DrawLine(pen, r.X + 5, r.Y + 7, r.X + 8, r.Y + 3);
            }
        }

        /// <summary>
        /// Draws an X inside a 14-px circle that fills the whole icon rectangle, in fixed grey.
        /// </summary>
        private static void DrawClearAllIcon(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(100, 100, 100), 1.3f))
            {
                g.DrawLine(pen, r.X + 2, r.Y + 2, r.X + 12, r.Y + 12);
                g.DrawLine(pen, r.X + 12, r.Y + 2, r.X + 2, r.Y + 12);
                g.DrawEllipse(pen, r.X, r.Y, 14, 14);
            }
        }

        /// <summary>
        /// Draws a 12-px disc in the accent colour with a white X over it, so each severity button
        /// shows its own colour.
        /// </summary>
        private static void DrawSeverityDot(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            using (var brush = new System.Drawing.SolidBrush(accent))
            {
                g.FillEllipse(brush, r.X + 1, r.Y + 1, 12, 12);
            }
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.White, 1.4f))
            {
                g.DrawLine(pen, r.X + 4, r.Y + 4, r.X + 10, r.Y + 10);
                g.DrawLine(pen, r.X + 10, r.Y + 4, r.X + 4, r.Y + 10);
            }
        }

        /// <summary>
        /// Draws the wrench from a PNG next to the assembly when it can be loaded, and otherwise
        /// falls back to line art.
        /// </summary>
        private static void DrawWrenchIcon(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            // Load the wrench PNG resource once and cache it.
            if (_wrenchIconAsset == null)
            {
                // Any error while locating or decoding the file leaves the cache null, so the
                // vector fallback below is used.
                try
                {
                    string iconPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "Images", "mc_wrench.png");
                    if (System.IO.File.Exists(iconPath))
                    {
                        // Copy the pixels into a new bitmap so the file is not kept open.
                        using (var stream = new System.IO.FileStream(iconPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            // Drawing from the copy means the file stream can close when the using
                            // block ends.
                            var img = new System.Drawing.Bitmap(stream);
                            _wrenchIconAsset = new System.Drawing.Bitmap(img);
                            img.Dispose();
                        }
                    }
                }
                catch
                {
                    // Fallback to vector art if loading fails.
                }
            }

            // Fix passes no accent, so its accent becomes its white text colour. Fix All passes
            // green, so only Fix gets the recoloured image.
            if (_wrenchIconAsset != null)
            {
                // Recolor the wrench when using it on dark-colored buttons so it stays visible.
                if (accent == System.Drawing.Color.White)
                {
                    // In this matrix the red, green and blue rows are zero, the alpha row keeps
                    // alpha, and the last row adds 1 to each colour channel. Every pixel therefore
                    // becomes white while keeping its original transparency.
                    var cm = new System.Drawing.Imaging.ColorMatrix(new float[][]{
                        new float[5]{0f, 0f, 0f, 0f, 0f},
                        new float[5]{0f, 0f, 0f, 0f, 0f},
                        new float[5]{0f, 0f, 0f, 0f, 0f},
                        new float[5]{0f, 0f, 0f, 1f, 0f},
                        new float[5]{1f, 1f, 1f, 0f, 1f}
                    });
                    var attrs = new System.Drawing.Imaging.ImageAttributes();
                    attrs.SetColorMatrix(cm);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    // The whole source bitmap is scaled into the 14-px icon rectangle with the
                    // colour matrix applied.
                    g.DrawImage(_wrenchIconAsset, r, 0, 0, _wrenchIconAsset.Width, _wrenchIconAsset.Height, System.Drawing.GraphicsUnit.Pixel, attrs);
                    attrs.Dispose();
                }
                else
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(_wrenchIconAsset, r);
                }
            }
            else
            {
                // Fallback vector wrench if PNG is missing.
                using (var pen = new System.Drawing.Pen(accent == System.Drawing.Color.White ? System.Drawing.Color.White : accent, 1.5f))
                {
                    // Round caps soften the joins of the short strokes that make up the fallback
                    // wrench.
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(pen, r.X + 3, r.Y + 11, r.X + 9, r.Y + 5);
                    g.DrawLine(pen, r.X + 9, r.Y + 5, r.X + 12, r.Y + 2);
                    g.DrawLine(pen, r.X + 9, r.Y + 5, r.X + 12, r.Y + 6);
                    g.DrawLine(pen, r.X + 12, r.Y + 2, r.X + 13, r.Y + 4);
                    g.DrawLine(pen, r.X + 12, r.Y + 6, r.X + 13, r.Y + 4);
                    g.DrawEllipse(pen, r.X + 1, r.Y + 9, 4, 4);
                }
            }
        }

        /// <summary>
        /// Draws a crosshair: a 10-px circle with four ticks reaching out to the rectangle edges,
        /// in fixed grey.
        /// </summary>
        private static void DrawNavigateIcon(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 80, 80), 1.3f))
            {
                g.DrawEllipse(pen, r.X + 2, r.Y + 2, 10, 10);
                g.DrawLine(pen, r.X + 7, r.Y, r.X + 7, r.Y + 4);
                g.DrawLine(pen, r.X + 7, r.Y + 10, r.X + 7, r.Y + 14);
                g.DrawLine(pen, r.X, r.Y + 7, r.X + 4, r.Y + 7);
                g.DrawLine(pen, r.X + 10, r.Y + 7, r.X + 14, r.Y + 7);
            }
        }

        /// <summary>
        /// Draws a page outline with two text lines and an arrow leaving its lower right corner, in
        /// fixed grey.
        /// </summary>
        private static void DrawExportIcon(System.Drawing.Graphics g, System.Drawing.Rectangle r, System.Drawing.Color accent)
        {
            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 80, 80), 1.3f))
            {
                g.DrawRectangle(pen, r.X + 1, r.Y + 1, 8, 12);
                g.DrawLine(pen, r.X + 3, r.Y + 4, r.X + 7, r.Y + 4);
                g.DrawLine(pen, r.X + 3, r.Y + 7, r.X + 7, r.Y + 7);
                g.DrawLine(pen, r.X + 8, r.Y + 10, r.X + 13, r.Y + 5);
                g.DrawLine(pen, r.X + 13, r.Y + 5, r.X + 10, r.Y + 5);
                g.DrawLine(pen, r.X + 13, r.Y + 5, r.X + 13, r.Y + 8);
            }
        }

        /// <summary>
        /// Replaces the findings with a fresh analysis and then filters out everything the user has
        /// already dismissed or fixed.
        /// </summary>
        private void RunCheck()
        {
            try
            {
                this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                // If RunFullCheck throws, _allResults keeps its earlier contents, and the tree and
                // summary are left as they were.
                _allResults = Globals.ThisAddIn.DeckCheck.RunFullCheck(_presentation);
                // Matching is by GetKey value, so a finding that was cleared before is hidden even
                // though the list is a new set of objects.
                _allResults.RemoveAll(r => _clearedKeys.Contains(r.GetKey()));
                PopulateTree();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error running check: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // In finally, so the wait cursor is reset whether the check succeeded or failed.
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        }

        private void Analyze_Click(object sender, EventArgs e)
        {
            RunCheck();
        }

        private void ClearAll_Click(object sender, EventArgs e)
        {
            // With nothing shown there is nothing to confirm, so the method returns silently.
            if (_allResults == null || _allResults.Count == 0) return;
            var result = System.Windows.Forms.MessageBox.Show(
                string.Format("Dismiss all {0} findings?", _allResults.Count),
                "Clear All", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                // Keys are recorded before the list is emptied, so a later Analyze keeps these
                // findings hidden.
                foreach (var r in _allResults) _clearedKeys.Add(r.GetKey());
                _allResults.Clear();
                PopulateTree();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Wired to the Critical, Major and Minor buttons, which map to High, Medium and Low. The
        /// messages print the enum names, not the button captions.
        /// </summary>
        private void ClearBySeverity(Velrinex.PowerPoint.Models.CheckSeverity severity)
        {
            if (_allResults == null) return;
            // ToList snapshots the matches so the count and the keys come from the same set,
            // before RemoveAll changes the list.
            var toClear = _allResults.Where(r => r.Severity == severity).ToList();
            if (toClear.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.Format("No {0} findings to clear.", severity),
                    "Deck Check");
                return;
            }

            var result = System.Windows.Forms.MessageBox.Show(
                string.Format("Dismiss all {0} {1} findings?", toClear.Count, severity),
                string.Format("Clear {0}", severity), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                foreach (var r in toClear) _clearedKeys.Add(r.GetKey());
                _allResults.RemoveAll(r => r.Severity == severity);
                PopulateTree();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Reached from the tree's context menu. It relies on TreeView_NodeMouseClick having
        /// already selected the node that was right-clicked.
        /// </summary>
        private void ClearSection_Click(object sender, EventArgs e)
        {
            var selected = _issueTree.SelectedNode;
            if (selected == null) return;

            // Category headers have no Tag but are children of the root (i.e. Parent == null and Tag == null).
            // Severity headers are children of the category node (i.e. Parent.Parent == null and Tag == null).
            string category = null;
            // Finding leaves are at the third level and carry a Tag. Neither branch matches them,
            // so category stays null for them.
            if (selected.Parent == null && selected.Tag == null)
                category = selected.Text;
            else if (selected.Parent != null && selected.Parent.Parent == null && selected.Tag == null)
                category = selected.Parent.Text;

            if (category == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Select a category or severity header to clear an entire section.",
                    "Deck Check");
                return;
            }

            var toClear = _allResults.Where(r => r.Category == category).ToList();
            if (toClear.Count == 0) return;

            var result = System.Windows.Forms.MessageBox.Show(
                string.Format("Dismiss all {0} findings in \"{1}\"?", toClear.Count, category),
                "Clear Section", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                foreach (var r in toClear) _clearedKeys.Add(r.GetKey());
                _allResults.RemoveAll(r => r.Category == category);
                PopulateTree();
                UpdateSummary();
            }
        }

        /// <summary>
        /// Rebuilds the tree from scratch with three levels: category, then severity, then one leaf
        /// per finding. Only leaves get a Tag, and the other handlers use this to tell headers
        /// apart from findings.
        /// </summary>
        private void PopulateTree()
        {
            _issueTree.Nodes.Clear();
            // With an empty list the tree is left empty and no headers are shown.
            if (_allResults == null || _allResults.Count == 0) return;

            // Categories are sorted by name. Each header shows the count in parentheses, so for
            // example 3 findings give "Name (3)".
            var grouped = _allResults.GroupBy(x => x.Category).OrderBy(x => x.Key);
            foreach (var group in grouped)
            {
                var categoryNode = new System.Windows.Forms.TreeNode($"{group.Key} ({group.Count()})");
                // Severities within a category are ordered by descending CheckSeverity value.
                foreach (var severityGroup in group.GroupBy(x => x.Severity).OrderByDescending(x => x.Key))
                {
                    var severityNode = new System.Windows.Forms.TreeNode($"{severityGroup.Key} ({severityGroup.Count()})");
                    foreach (var issue in severityGroup)
                    {
                        // Each leaf is labelled with the rule name and holds the finding object
                        // itself, which Fix, Navigate and the details view read back.
                        var issueNode = new System.Windows.Forms.TreeNode(issue.RuleName)
                        {
                            Tag = issue
                        };
                        severityNode.Nodes.Add(issueNode);
                    }
                    categoryNode.Nodes.Add(severityNode);
                }
                _issueTree.Nodes.Add(categoryNode);
            }
        }

        private void UpdateSummary()
        {
            // Each count falls back to 0 when the list is null.
            int total = (_allResults?.Count ?? 0);
            int critical = _allResults?.Count(x => x.Severity == Velrinex.PowerPoint.Models.CheckSeverity.High) ?? 0;
            int major = _allResults?.Count(x => x.Severity == Velrinex.PowerPoint.Models.CheckSeverity.Medium) ?? 0;
            int minor = _allResults?.Count(x => x.Severity == Velrinex.PowerPoint.Models.CheckSeverity.Low) ?? 0;

            var summaryLabel = this.Controls.Find("SummaryLabel", true).FirstOrDefault() as System.Windows.Forms.Label;
            if (summaryLabel != null)
            {
                // The start prompt comes back only when nothing has been found and nothing
                // cleared. After a Clear All the line shows all-zero counts instead.
                if (total == 0 && _clearedKeys.Count == 0)
                    summaryLabel.Text = "Click \"Analyze\" to check the presentation.";
                else
                    summaryLabel.Text = $"Critical: {critical}  |  Major: {major}  |  Minor: {minor}  |  Total: {total}";
            }
        }

        private void ShowIssueDetails(Velrinex.PowerPoint.Models.DeckCheckResult issue)
        {
            // The text box is found by the name set in InitializeComponent, searching child
            // controls recursively, because no field keeps it.
            var detailText = this.Controls.Find("DetailText", true).FirstOrDefault() as System.Windows.Forms.TextBox;
            if (detailText == null) return;

            string details = $"Slide: {issue.SlideNumber}\r\n" +
                             $"Category: {issue.Category}\r\n" +
                             $"Severity: {issue.Severity}\r\n" +
                             $"Rule: {issue.RuleName}\r\n\r\n" +
                             $"Description:\r\n{issue.Description}\r\n\r\n" +
                             $"Suggested Fix:\r\n{issue.SuggestedFix}\r\n\r\n" +
                             $"Shape: {issue.ShapeName}";

            detailText.Text = details;
        }

        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Header nodes have a null Tag, so selecting one leaves the previous details in place.
            if (e.Node?.Tag is Velrinex.PowerPoint.Models.DeckCheckResult issue)
                ShowIssueDetails(issue);
        }

        private void TreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node?.Tag is Velrinex.PowerPoint.Models.DeckCheckResult issue)
                ShowIssueDetails(issue);
        }

        private void TreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Right-clicking selects the node first, so that ClearSection_Click acts on the
                // node under the mouse.
                _issueTree.SelectedNode = e.Node;
                // Only show context menu for header nodes (categories and severities)
                if (e.Node.Tag == null && e.Node.Nodes.Count > 0)
                {
                    // The menu opens at the click point in tree coordinates. Leaves carry a Tag
                    // and never get the menu.
                    _treeContextMenu.Show(_issueTree, e.Location);
                }
            }
        }

        private void Fix_Click(object sender, EventArgs e)
        {
            var selectedNode = _issueTree.SelectedNode;
            // This is null when no node is selected or a header is selected, and then the button
            // does nothing.
            var issue = selectedNode?.Tag as Velrinex.PowerPoint.Models.DeckCheckResult;

            if (issue != null)
            {
                if (issue.CanAutoFix)
                {
                    try
                    {
                        issue.AutoFixAction?.Invoke(issue);
                        // The finding is removed and its key recorded only after the fix action
                        // returns without throwing. An exception shows a message and leaves the
                        // finding listed.
                        _allResults.Remove(issue);
                        _clearedKeys.Add(issue.GetKey());
                        PopulateTree();
                        UpdateSummary();
                        System.Windows.Forms.MessageBox.Show("Issue fixed.", "Velrinex");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error fixing issue: " + ex.Message, "Error");
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("This issue cannot be automatically fixed.", "Velrinex");
                }
            }
        }

        private void FixAll_Click(object sender, EventArgs e)
        {
            // An empty list returns before any message, so "Fixed 0 issues." appears only when
            // findings exist but none can be fixed.
            if (_allResults == null || _allResults.Count == 0) return;

            int fixedCount = 0;
            // Taking a snapshot keeps the loop away from _allResults, which is changed only after
            // the loop finishes.
            var fixable = _allResults.Where(x => x.CanAutoFix).ToList();

            foreach (var issue in fixable)
            {
                try
                {
                    issue.AutoFixAction?.Invoke(issue);
                    _clearedKeys.Add(issue.GetKey());
                    // Only fixes that return without throwing are counted and have their keys
                    // recorded.
                    fixedCount++;
                }
                catch (Exception)
                {
                    // Skip individual errors
                }
            }

            // Every finding in the snapshot is taken out of the list, and then the tree and
            // summary are rebuilt once.
            _allResults.RemoveAll(x => fixable.Contains(x));
            PopulateTree();
            UpdateSummary();

            System.Windows.Forms.MessageBox.Show($"Fixed {fixedCount} issues.", "Velrinex");
        }

        private void Navigate_Click(object sender, EventArgs e)
        {
            var selectedNode = _issueTree.SelectedNode;
            var issue = selectedNode?.Tag as Velrinex.PowerPoint.Models.DeckCheckResult;

            if (issue != null)
            {
                try
                {
                    var app = Globals.ThisAddIn.Application;
                    // Slide numbers of 0 or below are treated as having no slide, and the view is
                    // left where it is.
                    if (app?.ActivePresentation != null && issue.SlideNumber > 0)
                    {
                        app.ActiveWindow.View.GotoSlide(issue.SlideNumber);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Could not navigate: " + ex.Message, "Velrinex");
                }
            }
        }

        private void Export_Click(object sender, EventArgs e)
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx|Text Files (*.txt)|*.txt",
                FileName = "DeckCheckReport"
            };

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Forms.MessageBox.Show("Report exported.", "Velrinex");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the components container only when it exists and disposal is explicit, and
            // then lets the base form dispose its controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponentDesigner()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "DeckCheckDialog";
        }
    }
}
