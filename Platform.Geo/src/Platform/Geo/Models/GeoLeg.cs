using Platform.Geo.Shapes;

namespace Platform.Geo.Models
{
    /// <summary>
    /// The part of a route between two waypoints.
    /// </summary>
    public class GeoLeg
    {
        public TimeSpan EstimatedDuration { get; set; }
        public double LengthInMeters { get; set; }
        public GeoRectangle? BoundingBox { get; set; }
        public GeoPoint[] Path { get; set; } = [];
        public GeoManeuver[] Maneuvers { get; set; } = [];
    }
}
