namespace Platform.Geo.Shapes
{
    /// <summary>
    /// A point on the earth in degrees, with its altitude in meters.
    /// </summary>
    public class GeoPoint
    {
        public GeoPoint()
        {
        }

        public GeoPoint(double latitude, double longitude, double altitude = 0)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Altitude { get; set; }
    }
}
