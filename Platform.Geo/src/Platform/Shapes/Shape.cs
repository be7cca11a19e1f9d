/*
 * Provides a fixed latitude and longitude point through a static property.
 */
namespace Platform.Geo.Shapes
{
    /// <summary>
    /// Each read of the property builds a new point, so changes to one copy never reach later
    /// reads.
    /// </summary>
    public static class GeoShape
    {
        /// <summary>
        /// Vliegveld Amsterdam Schiphol
        /// </summary>
        public static GeoPoint Schiphol => new GeoPoint
        {
            Latitude = 52.309,
            Longitude = 4.7635
        };
    }
}
