/*
 * Ten Turbo Shape variants with implicit values from HarveyBall 0 through Callout 9, so inserting
 * a member shifts every later value.
 */
namespace Velrinex.PowerPoint.Models
{
    /// <summary>
    /// Kind of Turbo Shape.
    /// </summary>
    public enum TurboShapeKind
    {
        HarveyBall,
        ProgressBar,
        RatingBar,
        Thermometer,
        TrafficLight,
        ToggleSwitch,
        Arrow,
        Checkbox,
        Notice,
        Callout
    }
}
