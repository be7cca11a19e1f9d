using Platform.Geo.Models;
using Windows.Services.Maps;

namespace Platform.Geo
{
    /// <summary>
    /// The answer to a location search: the map service's status, its text when it failed (null on
    /// success) and the locations found.
    /// </summary>
    public class GeoResponseAddress
    {
        public MapLocationFinderStatus Status { get; set; }
        public string? Error { get; set; }
        public GeoLocation[] Addresses { get; set; } = [];
    }
}
