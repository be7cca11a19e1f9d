using Platform.Geo.Models;
using Windows.Services.Maps;

namespace Platform.Geo
{
    /// <summary>
    /// The answer to a route request: the map service's status, its text when it failed (null on
    /// success) and the route, if one was found.
    /// </summary>
    public class GeoResponseRoute
    {
        public MapRouteFinderStatus Status { get; set; }
        public string? Error { get; set; }
        public GeoRoute? Route { get; set; }
    }
}
