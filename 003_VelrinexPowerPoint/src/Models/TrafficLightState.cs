/*
 * Traffic-light states with implicit values Red 0, Yellow 1, Green 2.
 */
namespace Velrinex.PowerPoint.Models
{
    public enum TrafficLightState
    {
        Red,
        Yellow,
        Green
    }
}
