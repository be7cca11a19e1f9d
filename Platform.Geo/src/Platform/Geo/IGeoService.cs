/*
 * Declares asynchronous geo lookups: text search and point lookup both return address responses
 * capped by maxCount (default 20), while routing takes an optimization mode and a waypoint array.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Geo;
using Platform.Geo.Enums;
using Platform.Geo.Shapes;

namespace Platform.Geo
{
    public interface IGeoService
    {
        /// <summary>
        /// Hint and locale may be left null.
        /// </summary>
        Task<GeoResponseAddress> SearchLocationAsync(string search, int maxCount = 20, GeoPoint hint = null,
            string locale = null, CancellationToken cancellationToken = default(CancellationToken));

        Task<GeoResponseAddress> GetLocationAsync(GeoPoint point, int maxCount = 20,
            string locale = null, CancellationToken cancellationToken = default(CancellationToken));

        Task<GeoResponseRoute> GetRouteAsync(GeoOptimization optimization, GeoPoint[] waypoints, CancellationToken cancellationToken = default(CancellationToken));
    }
}
