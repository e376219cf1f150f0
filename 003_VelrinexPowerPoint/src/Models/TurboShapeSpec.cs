using System.Drawing;

namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Specification for a shape Turbo Shapes can create.
    /// </summary>
    public class TurboShapeSpec
    {
        /// <summary>
        /// The colours and size below apply to every kind; the per-kind fields are read only by
        /// their own kind.
        /// </summary>
        public TurboShapeKind Kind { get; set; }

        // Universal fallback colors and geometry.
        public Color FillColor { get; set; } = Color.FromArgb(0x1B, 0x3A, 0x5C);
        public Color AccentColor { get; set; } = Color.FromArgb(0xE5, 0xE9, 0xF0);
        public Color BorderColor { get; set; } = Color.White;
        public Color FontColor { get; set; } = Color.White;
        /// <summary>
        /// Width and Height default to a 36 by 36 square.
        /// </summary>
        public float Width { get; set; } = 36;
        public float Height { get; set; } = 36;

        // Per-Kind optional fields; unused fields stay at their defaults.

        /// <summary>Arrow – direction the arrow points.</summary>
        public ArrowDirection ArrowDir { get; set; }

        /// <summary>Notice – which notice kind to draw.</summary>
        public NoticeKind Notice { get; set; } = NoticeKind.Note;

        /// <summary>Progress bar – 0..100 fill percentage.</summary>
        public double Percentage { get; set; } = 50;

        /// <summary>Rating indicator – number of filled stars and total stars to draw.</summary>
        public int RatingFilled { get; set; } = 3;
        /// <summary>
        /// Nothing here ties RatingFilled to RatingTotal or keeps Percentage within 0..100.
        /// </summary>
        public int RatingTotal { get; set; } = 5;

        /// <summary>Traffic light – which circle is lit.</summary>
        public TrafficLightState TrafficState { get; set; } = TrafficLightState.Green;

        /// <summary>Toggle switch – initial on/off state.</summary>
        public bool ToggleOn { get; set; } = true;

        /// <summary>Checkbox – initial state.</summary>
        public CheckboxState CheckState { get; set; } = CheckboxState.Checked;

        /// <summary>Callout label – style option.</summary>
        public CalloutLabelStyle CalloutStyle { get; set; }

        /// <summary>Connector callouts – number of callouts.</summary>
        public int CalloutCount { get; set; } = 3;

        /// <summary>Drop position.</summary>
        public float? Left { get; set; }
        /// <summary>
        /// A null Left or Top means no drop position was given.
        /// </summary>
        public float? Top { get; set; }
    }
}
