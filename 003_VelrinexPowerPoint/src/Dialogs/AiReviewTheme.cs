/*
 * Holds a fixed color palette and helper methods that give the dialogs a shared look. The two
 * Style methods change a button the caller already has. SectionLabel, HintLabel and Separator each
 * return a new control that the caller must add to a form. The readonly colors are the only shared
 * state, and each call that sets a font creates a new Font object.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Velrinex.PowerPoint.Dialogs
{
    // Shared colors and components for the AI-review dialogs.
    // Central place so the dialogs stay consistent.
    internal static class AiReviewTheme
    {
        // Palette
        public static readonly Color Navy          = Color.FromArgb(27, 58, 92);
        /// <summary>
        /// Only StylePrimary uses this and NavyPressed, as the hover and pressed fills of the navy
        /// button.
        /// </summary>
        public static readonly Color NavyHover     = Color.FromArgb(42, 86, 130);
        public static readonly Color NavyPressed   = Color.FromArgb(20, 44, 70);
        public static readonly Color SteelBlue     = Color.FromArgb(74, 106, 138);
        public static readonly Color Surface       = Color.White;
        public static readonly Color BarBackground = Color.FromArgb(243, 243, 243);
        public static readonly Color EstimateBackground = Color.FromArgb(244, 248, 251);
        /// <summary>
        /// Used both as the separator strip color and as the pressed fill of secondary buttons.
        /// </summary>
        public static readonly Color SeparatorColor = Color.FromArgb(225, 225, 225);
        public static readonly Color ButtonBorder  = Color.FromArgb(198, 198, 198);
        public static readonly Color ButtonHover   = Color.FromArgb(240, 244, 248);
        public static readonly Color SectionText   = Color.FromArgb(90, 107, 123);
        public static readonly Color SubtleText    = Color.FromArgb(96, 96, 96);
        public static readonly Color BodyText      = Color.FromArgb(32, 32, 32);

        /// <summary>Primary (call-to-action) button: navy fill, white label.</summary>
        public static void StylePrimary(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = Navy;
            button.ForeColor = Color.White;
            // Each call assigns a new Font, so any font the button had before is replaced.
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            button.FlatAppearance.MouseOverBackColor = NavyHover;
            button.FlatAppearance.MouseDownBackColor = NavyPressed;
            // If this were left true, the visual-style background would be drawn instead of
            // BackColor and the flat hover colors.
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>Quiet secondary button: white surface, bordered, dark label.</summary>
        public static void StyleSecondary(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = ButtonBorder;
            button.BackColor = Surface;
            button.ForeColor = BodyText;
            button.FlatAppearance.MouseOverBackColor = ButtonHover;
            // Pressing reuses the separator gray, one step darker than the hover fill.
            button.FlatAppearance.MouseDownBackColor = SeparatorColor;
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>Small uppercase muted section heading (e.g. SCOPE, MODEL).</summary>
        public static Label SectionLabel(string text, Point location)
        {
            // This overload builds the label with the flow-layout overload and then places it at
            // an absolute point, where its Margin has no effect.
            var label = SectionLabel(text);
            label.Location = location;
            return label;
        }

        /// <summary>Small uppercase muted section heading for flow layouts.</summary>
        public static Label SectionLabel(string text)
        {
            return new Label
            {
                Text = (text ?? "").ToUpperInvariant(),
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 4),
                Font = new Font("Segoe UI", 7.75F, FontStyle.Bold),
                ForeColor = SectionText,
                BackColor = Color.Transparent
            };
        }

        /// <summary>Subdued explanatory text, constrained to a width for wrapping.</summary>
        public static Label HintLabel(string text, int width)
        {
            return new Label
            {
                Text = text ?? "",
                AutoSize = true,
                MaximumSize = new Size(width, 0),
                Margin = new Padding(0, 2, 0, 0),
                ForeColor = SubtleText,
                BackColor = Color.Transparent
            };
        }

        /// <summary>1px separator strip in the standard separator color.</summary>
        public static Panel Separator(DockStyle dock)
        {
            return new Panel
            {
                Dock = dock,
                Height = 1,
                BackColor = SeparatorColor
            };
        }
    }
}
