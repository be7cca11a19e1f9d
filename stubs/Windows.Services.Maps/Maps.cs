// Stand-in for the Windows-only Windows.Services.Maps API (Bing's map service), which this machine
// can't have. It holds no map data: it answers from its inputs alone.
// - Every query needs a service token (MapService.ServiceToken), else InvalidCredentials.
// - FindLocationsAsync finds text that reads as coordinates ("latitude, longitude", invariant
//   culture): one location there, its distance to the reference point in its description; other
//   text finds nothing.
// - FindLocationsAtAsync returns one location at the point, its address the point's coordinates.
// - GetDrivingRouteFromWaypointsAsync drives straight from waypoint to waypoint: one leg each, the
//   great-circle length, 50 km/h (the shortest-time and shortest-distance routes are the same line).
using System.Globalization;
using Windows.Devices.Geolocation;

namespace Windows.Services.Maps
{
    public enum MapServiceDataUsagePreference
    {
        Default = 0,
        OfflineMapDataOnly = 1
    }

    public static class MapService
    {
        public static string? ServiceToken { get; set; }

        /// <summary>
        /// Nothing in this stub reads this setting. OfflineMapDataOnly changes no query here,
        /// whereas on Windows it limits queries to downloaded offline map data.
        /// </summary>
        public static MapServiceDataUsagePreference DataUsagePreference { get; set; }

        internal static bool HasToken => !string.IsNullOrEmpty(ServiceToken);
    }

    public enum MapLocationFinderStatus
    {
        Success = 0,
        UnknownError = 1,
        InvalidCredentials = 2,
        BadLocation = 3,
        IndexFailure = 4,
        NetworkFailure = 5,
        NotSupported = 6
    }

    public class MapAddress
    {
        public string? BuildingFloor { get; init; }
        public string? BuildingName { get; init; }
        public string? BuildingRoom { get; init; }
        public string? BuildingWing { get; init; }
        public string? Continent { get; init; }
        public string? Country { get; init; }
        public string? CountryCode { get; init; }
        public string? District { get; init; }
        public string? FormattedAddress { get; init; }
        public string? Neighborhood { get; init; }
        public string? PostCode { get; init; }
        public string? Region { get; init; }
        public string? RegionCode { get; init; }
        public string? Street { get; init; }
        public string? StreetNumber { get; init; }
        public string? Town { get; init; }
    }

    public class MapLocation
    {
        public string? DisplayName { get; init; }
        public string? Description { get; init; }
        public required Geopoint Point { get; init; }
        public required MapAddress Address { get; init; }
    }

    public class MapLocationFinderResult
    {
        public MapLocationFinderStatus Status { get; init; }
        public IReadOnlyList<MapLocation> Locations { get; init; } = [];
    }

    public static class MapLocationFinder
    {
        /// <summary>
        /// maxCount only matters at zero, which finds nothing. A larger value still gives at most
        /// one location, unlike the Windows finder, which can return up to that many.
        /// </summary>
        public static Task<MapLocationFinderResult> FindLocationsAsync(string searchText, Geopoint referencePoint, uint maxCount)
        {
            if (!MapService.HasToken)
                return Task.FromResult(new MapLocationFinderResult { Status = MapLocationFinderStatus.InvalidCredentials });
            var parts = searchText.Split(',');
            if (maxCount == 0 || parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
                || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
                return Task.FromResult(new MapLocationFinderResult { Status = MapLocationFinderStatus.Success });
            var position = new BasicGeoposition { Latitude = latitude, Longitude = longitude };
            var distance = Geodesy.Distance(referencePoint.Position, position);
            var location = Geodesy.Location(position, searchText.Trim(), $"{distance.ToString("0", CultureInfo.InvariantCulture)} m from the reference point");
            return Task.FromResult(new MapLocationFinderResult { Status = MapLocationFinderStatus.Success, Locations = [location] });
        }

        public static Task<MapLocationFinderResult> FindLocationsAtAsync(Geopoint queryPoint)
        {
            if (!MapService.HasToken)
                return Task.FromResult(new MapLocationFinderResult { Status = MapLocationFinderStatus.InvalidCredentials });
            var location = Geodesy.Location(queryPoint.Position, Geodesy.Format(queryPoint.Position), null);
            return Task.FromResult(new MapLocationFinderResult { Status = MapLocationFinderStatus.Success, Locations = [location] });
        }
    }

    public enum MapRouteOptimization
    {
        Time = 0,
        Distance = 1,
        TimeWithTraffic = 2,
        Scenic = 3
    }

    public enum MapRouteFinderStatus
    {
        Success = 0,
        UnknownError = 1,
        InvalidCredentials = 2,
        NoRouteFound = 3,
        NoRouteFoundWithGivenOptions = 4,
        StartPointNotFound = 5,
        EndPointNotFound = 6,
        NoPedestrianRouteFound = 7,
        NetworkFailure = 8,
        NotSupported = 9
    }

    /// <summary>
    /// Only six kinds exist here, and the routes below use just Start, StopoverResume, Stopover and
    /// End. The Windows enum has many more, such as turns, U-turns and ramps.
    /// </summary>
    public enum MapRouteManeuverKind
    {
        None = 0,
        Start = 1,
        Stopover = 2,
        StopoverResume = 3,
        End = 4,
        GoStraight = 5
    }

    [Flags]
    public enum MapManeuverNotices
    {
        None = 0,
        Toll = 1,
        Unpaved = 2
    }

    public class MapRouteManeuver
    {
        public MapRouteManeuverKind Kind { get; init; }
        public double LengthInMeters { get; init; }
        public double StartHeading { get; init; }
        public double EndHeading { get; init; }
        public string? ExitNumber { get; init; }
        public string? InstructionText { get; init; }
        public MapManeuverNotices ManeuverNotices { get; init; }
        public string? StreetName { get; init; }
        public required Geopoint StartingPoint { get; init; }
    }

    public class MapRouteLeg
    {
        public TimeSpan EstimatedDuration { get; init; }
        public double LengthInMeters { get; init; }
        public required GeoboundingBox BoundingBox { get; init; }
        public required Geopath Path { get; init; }
        public IReadOnlyList<MapRouteManeuver> Maneuvers { get; init; } = [];
    }

    /// <summary>
    /// The Windows MapRoute also carries traffic-related members such as DurationWithoutTraffic and
    /// IsTrafficBased, which this stub lacks.
    /// </summary>
    public class MapRoute
    {
        public TimeSpan EstimatedDuration { get; init; }
        public double LengthInMeters { get; init; }
        public required GeoboundingBox BoundingBox { get; init; }
        public required Geopath Path { get; init; }
        public IReadOnlyList<MapRouteLeg> Legs { get; init; } = [];
    }

    public class MapRouteFinderResult
    {
        public MapRouteFinderStatus Status { get; init; }
        public MapRoute? Route { get; init; }
    }

    public static class MapRouteFinder
    {
        private const double MetersPerSecond = 50_000 / 3600.0;

        /// <summary>
        /// optimization is never read, so Scenic and TimeWithTraffic also give the same straight
        /// great-circle legs.
        /// </summary>
        public static Task<MapRouteFinderResult> GetDrivingRouteFromWaypointsAsync(IEnumerable<Geopoint> wayPoints, MapRouteOptimization optimization)
        {
            if (!MapService.HasToken)
                return Task.FromResult(new MapRouteFinderResult { Status = MapRouteFinderStatus.InvalidCredentials });
            var points = wayPoints.Select(p => p.Position).ToList();
            if (points.Count < 2)
                return Task.FromResult(new MapRouteFinderResult { Status = MapRouteFinderStatus.NoRouteFound });

            var legs = new List<MapRouteLeg>();
            for (var i = 0; i + 1 < points.Count; i++)
            {
                var (from, to) = (points[i], points[i + 1]);
                var length = Geodesy.Distance(from, to);
                var heading = Geodesy.Heading(from, to);
                legs.Add(new MapRouteLeg
                {
                    LengthInMeters = length,
                    EstimatedDuration = TimeSpan.FromSeconds(length / MetersPerSecond),
                    BoundingBox = GeoboundingBox.TryCompute([from, to]),
                    Path = new Geopath([from, to]),
                    Maneuvers =
                    [
                        new MapRouteManeuver { Kind = i == 0 ? MapRouteManeuverKind.Start : MapRouteManeuverKind.StopoverResume, LengthInMeters = length, StartHeading = heading, EndHeading = heading, InstructionText = $"Head {heading.ToString("0", CultureInfo.InvariantCulture)} degrees for {length.ToString("0", CultureInfo.InvariantCulture)} m", StartingPoint = new Geopoint(from) },
                        new MapRouteManeuver { Kind = i + 2 == points.Count ? MapRouteManeuverKind.End : MapRouteManeuverKind.Stopover, StartHeading = heading, EndHeading = heading, InstructionText = $"Arrive at {Geodesy.Format(to)}", StartingPoint = new Geopoint(to) }
                    ]
                });
            }

            var route = new MapRoute
            {
                LengthInMeters = legs.Sum(l => l.LengthInMeters),
                EstimatedDuration = TimeSpan.FromTicks(legs.Sum(l => l.EstimatedDuration.Ticks)),
                BoundingBox = GeoboundingBox.TryCompute(points),
                Path = new Geopath(points),
                Legs = legs
            };
            return Task.FromResult(new MapRouteFinderResult { Status = MapRouteFinderStatus.Success, Route = route });
        }
    }

    internal static class Geodesy
    {
        private const double EarthRadius = 6_371_000;

        private static double Radians(double degrees) => degrees * Math.PI / 180;

        /// <summary>
        /// Great-circle distance in meters (haversine).
        /// </summary>
        public static double Distance(BasicGeoposition a, BasicGeoposition b)
        {
            var dLat = Radians(b.Latitude - a.Latitude);
            var dLon = Radians(b.Longitude - a.Longitude);
            var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(a.Latitude)) * Math.Cos(Radians(b.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Sqrt(h));
        }

        /// <summary>
        /// Initial bearing from a to b in degrees, 0 to 360.
        /// </summary>
        public static double Heading(BasicGeoposition a, BasicGeoposition b)
        {
            var dLon = Radians(b.Longitude - a.Longitude);
            var y = Math.Sin(dLon) * Math.Cos(Radians(b.Latitude));
            var x = Math.Cos(Radians(a.Latitude)) * Math.Sin(Radians(b.Latitude)) - Math.Sin(Radians(a.Latitude)) * Math.Cos(Radians(b.Latitude)) * Math.Cos(dLon);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        public static string Format(BasicGeoposition position) =>
            string.Create(CultureInfo.InvariantCulture, $"{position.Latitude:0.######}, {position.Longitude:0.######}");

        public static MapLocation Location(BasicGeoposition position, string displayName, string? description) => new()
        {
            DisplayName = displayName,
            Description = description,
            Point = new Geopoint(position),
            Address = new MapAddress { FormattedAddress = Format(position) }
        };
    }
}
