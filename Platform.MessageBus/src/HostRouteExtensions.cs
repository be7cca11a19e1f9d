/*
 * Builds and compares HostRoute arrays. AddRoute extends each route by one host and its cost, and
 * IsEqualTo compares arrays through a single shared ArrayEqualityComparer.
 */
using Platform.Collections.Arrays;
using Platform.Comparison;
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus
{
    public static class HostRouteExtensions
    {
        private static ArrayEqualityComparer<HostRoute> HostRouteArrayComparer = new();

        /// <summary>
        /// With null or empty routes, starts one route naming only hostFullName at the given cost.
        /// Otherwise it joins hostFullName onto each route's names through the array Add extension
        /// and adds cost to each Cost.
        /// </summary>
        public static IEnumerable<HostRoute> AddRoute(this IEnumerable<HostRoute> routes, string hostFullName, double cost)
        {
            if (routes == null || !routes.Any())
                yield return new HostRoute()
                {
                    RouteFullNames = new string[] { hostFullName },
                    Cost = cost
                };
            else
                foreach (HostRoute route in routes)
                    yield return new HostRoute()
                    {
                        RouteFullNames = route.RouteFullNames.Add(new string[] { hostFullName }),
                        Cost = route.Cost + cost
                    };
        }

        public static bool IsEqualTo(this HostRoute[] routes, HostRoute[] other)
        {
            return HostRouteArrayComparer.Equals(routes, other);
        }
    }
}
