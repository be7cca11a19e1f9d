/*
 * Extends and compares HostRoute collections; HostRegistrationExtensions.AddRoute uses the
 * extension step when it adds a hop to each registration's routes.
 */
using Platform.Comparison;
using Platform.Extensions;
using Platform.MessageBus.Models;

using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus.Implementation
{
    public static class HostRouteExtensions
    {
        /// <summary>
        /// Add a route to an exsiting target path
        /// </summary>
        /// <param name="hostPath">host path to the route</param>
        /// <param name="cost">additional cost to the route</param>
        /// <returns>new route(s)</returns>
        public static IEnumerable<HostRoute> AddRoute(this IEnumerable<HostRoute> routes, string hostPath, double cost)
        {
            // With null or empty input, a single new route is yielded. Otherwise each route gets
            // hostPath passed through Add and its cost raised, e.g. Cost 1 with cost 2 gives 3.
            if (routes == null || !routes.Any())
            {
                yield return new HostRoute()
                {
                    HostPaths = new[] { hostPath },
                    Cost      = cost
                };
            }
            else
            {
                foreach (var route in routes)
                {
                    yield return new HostRoute()
                    {
                        HostPaths = route.HostPaths.Add(hostPath),
                        Cost      = route.Cost + cost
                    };
                }
            }
        }





        /// <summary>
        /// One static comparer instance is shared by every IsEqualTo call.
        /// </summary>
        private static ArrayEqualityComparer<HostRoute> HostRouteArrayComparer = new ArrayEqualityComparer<HostRoute>();
        public static bool IsEqualTo(this HostRoute[] routes, HostRoute[] other)
        {
            return HostRouteArrayComparer.Equals(routes, other);
        }
    }
}
