// Stand-in for the Windows-only Windows.Devices.Geolocation types that the Bing geo service
// (Platform.Geo.Bing) uses: a position, a point, a bounding box and a path.
namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    public class Geopoint
    {
        public Geopoint(BasicGeoposition position) => Position = position;

        public BasicGeoposition Position { get; }
    }

    public class GeoboundingBox
    {
        public GeoboundingBox(BasicGeoposition northwestCorner, BasicGeoposition southeastCorner)
        {
            NorthwestCorner = northwestCorner;
            SoutheastCorner = southeastCorner;
        }

        public BasicGeoposition NorthwestCorner { get; }

        public BasicGeoposition SoutheastCorner { get; }

        /// <summary>
        /// The smallest box holding every position.
        /// </summary>
        public static GeoboundingBox TryCompute(IEnumerable<BasicGeoposition> positions)
        {
            var list = positions.ToList();
            return new GeoboundingBox(
                new BasicGeoposition { Latitude = list.Max(p => p.Latitude), Longitude = list.Min(p => p.Longitude) },
                new BasicGeoposition { Latitude = list.Min(p => p.Latitude), Longitude = list.Max(p => p.Longitude) });
        }
    }

    public class Geopath
    {
        public Geopath(IEnumerable<BasicGeoposition> positions) => Positions = positions.ToList();

        public IReadOnlyList<BasicGeoposition> Positions { get; }
    }
}
