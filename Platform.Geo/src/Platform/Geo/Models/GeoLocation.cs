/*
 * Carries one search result as plain settable values: a name and description, a GeoPoint position,
 * and the address split into parts from building room up to continent. Every property is nullable
 * and starts null, and the class checks nothing.
 */
using Platform.Geo.Shapes;

namespace Platform.Geo.Models
{
    /// <summary>
    /// A place found by a geo service: its name, position and address parts.
    /// </summary>
    public class GeoLocation
    {
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public GeoPoint? Position { get; set; }
        public string? BuildingFloor { get; set; }
        public string? BuildingName { get; set; }
        public string? BuildingRoom { get; set; }
        public string? BuildingWing { get; set; }
        public string? Continent { get; set; }
        public string? Country { get; set; }
        public string? CountryCode { get; set; }
        public string? District { get; set; }
        /// <summary>
        /// Kept beside the separate address parts; nothing here builds it from them or compares it
        /// with them.
        /// </summary>
        public string? FormattedAddress { get; set; }
        public string? Neighborhood { get; set; }
        public string? PostCode { get; set; }
        public string? Region { get; set; }
        public string? RegionCode { get; set; }
        public string? Street { get; set; }
        public string? StreetNumber { get; set; }
        public string? Town { get; set; }
    }
}
