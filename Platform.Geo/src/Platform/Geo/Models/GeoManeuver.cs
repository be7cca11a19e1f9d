using Platform.Geo.Shapes;
using Windows.Services.Maps;

namespace Platform.Geo.Models
{
    /// <summary>
    /// One instruction of a route leg; Kind and ManeuverNotices are the map service's values.
    /// </summary>
    public class GeoManeuver
    {
        public MapRouteManeuverKind Kind { get; set; }
        public double LengthInMeters { get; set; }
        public double StartHeading { get; set; }
        public double EndHeading { get; set; }
        public string? ExitNumber { get; set; }
        public string? InstructionText { get; set; }
        public MapManeuverNotices ManeuverNotices { get; set; }
        public string? StreetName { get; set; }
        public GeoPoint? StartingPoint { get; set; }
    }
}
