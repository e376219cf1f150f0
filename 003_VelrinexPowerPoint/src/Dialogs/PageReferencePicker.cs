using System;
using System.Drawing;
using System.Windows.Forms;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace Velrinex.PowerPoint.Dialogs
{
    /// <summary>
    /// Modal picker for "Insert Page Reference". Lists every slide in the deck with its index
    /// and a short text preview so the user can pick by content rather than by raw number.
    /// Returns the selected <see cref="PPT.Slide"/> via <see cref="SelectedSlide"/>; the
    /// caller is responsible for inserting the reference.
    /// </summary>
    public class PageReferencePicker : Form
    {
        private readonly PPT.Presentation _presentation;

        private ListBox _list;
        private Button _okButton;
        private Button _cancelButton;
        private Label _hint;

        public PPT.Slide SelectedSlide { get; private set; }

        public PageReferencePicker(PPT.Presentation presentation, int initialSlideIndex = 0)
        {
            // Unlike the errors dialog, this picker cannot work without a deck, so null fails at
            // once.
            _presentation = presentation ?? throw new ArgumentNullException(nameof(presentation));

            Text = "Velrinex — Insert Page Reference";
            Size = new Size(420, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;

            BuildUi();
            PopulateList(initialSlideIndex);
        }

        private void BuildUi()
        {
            _hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 10, 12, 0),
                Text = "Pick the slide to reference. The current slide number will be inserted at your cursor and auto-updated when slides are reordered.",
                Font = new Font("Segoe UI", 9f)
            };

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f),
                IntegralHeight = false
            };
            // Double-click on empty space below the items has no selection and is ignored.
            _list.DoubleClick += (s, e) => { if (_list.SelectedItem != null) AcceptSelection(); };

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(12, 8, 12, 8)
            };

            _cancelButton = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            // Insert has no DialogResult of its own; AcceptSelection sets OK only when a slide
            // item is selected, so pressing Enter with nothing selected keeps the dialog open.
            _okButton = new Button { Text = "Insert", Width = 90, Height = 30 };

            _okButton.Click += (s, e) => AcceptSelection();

            buttonPanel.Controls.Add(_cancelButton);
            buttonPanel.Controls.Add(_okButton);

            Controls.Add(_list);
            Controls.Add(buttonPanel);
            Controls.Add(_hint);

            AcceptButton = _okButton;
            CancelButton = _cancelButton;
        }

        /// <summary>
        /// Populate the list with one item per slide. If a title-like shape is present on the slide,
        /// use its text as the preview; otherwise show a generic "Slide N" label. Pre-selects the
        /// supplied <paramref name="initialSlideIndex"/> if it's in range, defaulting to slide 1.
        /// </summary>
        private void PopulateList(int initialSlideIndex)
        {
            int count = 0;
            // If the slide count cannot be read, the list stays empty and no item is selected.
            try { count = _presentation.Slides.Count; } catch { }

            for (int i = 1; i <= count; i++)
            {
                PPT.Slide slide;
                try { slide = _presentation.Slides[i]; }
                catch { continue; }

                string preview = TryGetSlideTitle(slide);
                // Format chosen so the slide number is always at the front, regardless of
                // whether a title is present. Lets users scan by index OR by content.
                string label = string.IsNullOrEmpty(preview)
                    ? $"Slide {i}"
                    : $"Slide {i} — {Truncate(preview, 60)}";
                _list.Items.Add(new SlideItem(slide, i, label));
            }

            // The check is against item count, not slide count; selecting position
            // initialSlideIndex-1 picks the matching slide only when no slide was skipped.
            if (initialSlideIndex >= 1 && initialSlideIndex <= _list.Items.Count)
            {
                _list.SelectedIndex = initialSlideIndex - 1;
            }
            else if (_list.Items.Count > 0)
            {
                _list.SelectedIndex = 0;
            }
        }

        private void AcceptSelection()
        {
            if (!(_list.SelectedItem is SlideItem item)) return;
            // The slide object itself is returned, so the caller sees its current position even if
            // slides have moved.
            SelectedSlide = item.Slide;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Look for the slide’s title placeholder and return its text.
        /// </summary>
        private static string TryGetSlideTitle(PPT.Slide slide)
        {
            try
            {
                // Only title and centre-title placeholders count; the first one with non-blank
                // text wins, and shapes whose placeholder properties throw are skipped.
                foreach (PPT.Shape shape in slide.Shapes)
                {
                    try
                    {
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                            shape.PlaceholderFormat != null &&
                            (shape.PlaceholderFormat.Type == PPT.PpPlaceholderType.ppPlaceholderTitle ||
                             shape.PlaceholderFormat.Type == PPT.PpPlaceholderType.ppPlaceholderCenterTitle))
                        {
                            var txt = shape.TextFrame.TextRange.Text;
                            if (!string.IsNullOrWhiteSpace(txt)) return txt.Trim();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Returning empty rather than null lets the caller fall back to the plain "Slide N"
            // label.
            return "";
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The ellipsis takes one character, so the result never exceeds max; for example, a
            // 75-character title with max 60 becomes 59 characters plus "…".
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        /// <summary>List item wrapping a slide with its index and display label.</summary>
        private class SlideItem
        {
            public PPT.Slide Slide { get; }
            public int Index { get; }
            public string Label { get; }

            public SlideItem(PPT.Slide slide, int index, string label)
            {
                Slide = slide;
                Index = index;
                Label = label;
            }

            /// <summary>
            /// ListBox shows ToString, so the label is the text the user sees.
            /// </summary>
            public override string ToString() => Label;
        }
    }
}
