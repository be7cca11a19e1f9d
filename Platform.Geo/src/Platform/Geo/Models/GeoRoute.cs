using Platform.Geo.Shapes;

namespace Platform.Geo.Models
{
    /// <summary>
    /// A route through its waypoints, one leg between each two.
    /// </summary>
    public class GeoRoute
    {
        public TimeSpan EstimatedDuration { get; set; }
        public double LengthInMeters { get; set; }
        public GeoRectangle? BoundingBox { get; set; }
        public GeoPoint[] Path { get; set; } = [];
        public GeoLeg[] Legs { get; set; } = [];
    }
}
