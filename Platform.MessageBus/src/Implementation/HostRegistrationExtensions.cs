/*
 * Transforms sequences of HostRegistration records: it drops routes that loop back through a host,
 * adds cost or an extra hop to routes, merges registrations that share a host path, and filters by
 * host pattern or topic name. AddCost, AddRoute and Combine build new HostRegistration objects and
 * reuse the input's topic collections as they are. UnLoop, AddCost and AddRoute are iterators, so
 * they do their work only when the result is enumerated. ForTransport ties these together: it
 * merges the source registrations per host path through Combine, checking them against the
 * target's slave topics.
 */
using Platform.Extensions;
using Platform.MessageBus.Models;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Platform.MessageBus.Implementation
{
    public static class HostRegistrationExtensions
    {
        /// <summary>
        /// A registration with a route through hostPath is kept only if GetRoute still returns
        /// something on a copy that leaves those routes out. Any other registration is kept only if
        /// its own GetRoute is non-null.
        /// </summary>
        public static IEnumerable<HostRegistration> UnLoop(this IEnumerable<HostRegistration> registrations, string hostPath)
        {
            foreach (var registration in registrations)
            {
                if (registration.Routes.Any(r => r.HostPaths.Contains(hostPath)))
                {
                    var loopRemovedRegistration = new HostRegistration()
                    {
                        HostPath     = registration.HostPath,
                        MasterTopics = registration.MasterTopics,
                        SlaveTopics  = registration.SlaveTopics,
                        Routes       = registration.Routes.Where(r => !r.HostPaths.Contains(hostPath)).ToArray()
                    };

                    if (loopRemovedRegistration.GetRoute() != null)
                    {
                        yield return registration;
                    }
                }
                else if (registration.GetRoute() != null)
                {
                    yield return registration;
                }
            }
        }


        /// <summary>
        /// Every route's Cost is raised by cost, so a route at 2 with cost 1.5 becomes 3.5.
        /// HostPaths are assigned from the input route as they are.
        /// </summary>
        public static IEnumerable<HostRegistration> AddCost(this IEnumerable<HostRegistration> registrations, double cost)
        {
            foreach (var registration in registrations)
            {
                yield return new HostRegistration()
                {
                    HostPath     = registration.HostPath,
                    MasterTopics = registration.MasterTopics,
                    SlaveTopics  = registration.SlaveTopics,
                    Routes = registration.Routes.Select(route => new HostRoute()
                    {
                        HostPaths = route.HostPaths,
                        Cost      = route.Cost + cost
                    }).ToArray()
                };
            }
        }


        /// <summary>
        /// A registration with no routes gets the single route [hostPath] at cost. Otherwise each
        /// route is extended through HostRouteExtensions.AddRoute.
        /// </summary>
        public static IEnumerable<HostRegistration> AddRoute(this IEnumerable<HostRegistration> registrations, string hostPath, double cost)
        {
            foreach (var registration in registrations)
            {
                yield return new HostRegistration()
                {
                    HostPath     = registration.HostPath,
                    MasterTopics = registration.MasterTopics,
                    SlaveTopics  = registration.SlaveTopics,
                    Routes       = registration.Routes.AddRoute(hostPath, cost).ToArray()
                };
            }
        }

        public static HostRegistration[] ForTransport(this HostRegistration[] source, HostRegistration[] target)
        {
            // Each host-path group collapses into one registration. Groups left with neither
            // master nor slave topics after target filtering are dropped.
            return source.GroupBy(r => r.HostPath).Select(r => r.Combine(r.Key, target)).Where(r => r.MasterTopics.Any() || r.SlaveTopics.Any()).ToArray();


        }

        /// <summary>
        /// Combine all registrations into one registration for a given host path
        /// </summary>
        public static HostRegistration Combine(this IEnumerable<HostRegistration> sources, string hostPath, HostRegistration[] target = null)
        {
            var registration = new HostRegistration() { HostPath = hostPath };

            // Null sources give empty arrays, and null collections on a source count as empty.
            // Distinct relies on the equality that HostRoute and TopicInfo define.
            registration.Routes       = sources?.SelectMany(s => s.Routes ?? System.Array.Empty<HostRoute>()).Distinct().ToArray() ?? System.Array.Empty<HostRoute>();
            registration.SlaveTopics  = sources?.SelectMany(s => s.SlaveTopics ?? System.Array.Empty<TopicInfo>()).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();
            // A master topic survives only when target is null or some target registration lists a
            // slave topic with the same name.
            registration.MasterTopics = sources?.SelectMany(s => s.MasterTopics ?? System.Array.Empty<TopicInfo>()).Where(t => target?.WithSlaveTopic(t.Name).Any() ?? true).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();

            return registration;
        }

        public static IEnumerable<HostRegistration> NotForHostPath(this IEnumerable<HostRegistration> sources, string hostPath)
        {
            // A null hostPath keeps every registration. Otherwise registrations whose HostPath
            // IsLike hostPath are removed.
            return sources?.Where(s => hostPath == null || !s.HostPath.IsLike(hostPath)) ?? System.Array.Empty<HostRegistration>();
        }


        public static IEnumerable<HostRegistration> WithHostPattern(this IEnumerable<HostRegistration> sources, string hostPattern)
        {
            // Matching follows IsPatternMatch: a null or empty pattern keeps every registration
            // with a non-null HostPath.
            return sources?.Where(s => s.HostPath.IsPatternMatch(hostPattern)) ?? System.Array.Empty<HostRegistration>();
        }

        public static IEnumerable<HostRegistration> WithHostPatterns(this IEnumerable<HostRegistration> sources, string[] hostPatterns)
        {
            // A null or empty pattern list keeps everything without looking at HostPath. Otherwise
            // one matching pattern is enough.
            return sources?.Where(s => hostPatterns == null || hostPatterns.Length == 0 || hostPatterns.Any(h => s.HostPath.IsPatternMatch(h))) ?? System.Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// Get all host registrations that have the specified slave topic
        /// </summary>
        public static IEnumerable<HostRegistration> WithSlaveTopic(this IEnumerable<HostRegistration> sources, string topicName)
        {
            // Registrations with null SlaveTopics never match. Names are compared with ordinal
            // string equality.
            return sources?.Where(s => s.SlaveTopics?.Any(t => t.Name == topicName) ?? false) ?? System.Array.Empty<HostRegistration>();
        }

        public static IEnumerable<HostRegistration> WithMasterTopic(this IEnumerable<HostRegistration> sources, string topicName)
        {
            return sources?.Where(s => s.MasterTopics?.Any(t => t.Name == topicName) ?? false) ?? System.Array.Empty<HostRegistration>();
        }


        public static IEnumerable<HostRegistration> WithMasterTopicForHostPattern(this IEnumerable<HostRegistration> sources, string hostPattern, string topicName)
        {
            // Both conditions must hold: a master topic with this name and a HostPath matching
            // hostPattern.
            return sources?.Where(s => (s.MasterTopics?.Any(t => t.Name == topicName) ?? false) && s.HostPath.IsPatternMatch(hostPattern)) ?? System.Array.Empty<HostRegistration>();
        }

        public static IEnumerable<HostRegistration> WithSlaveTopicForHostPattern(this IEnumerable<HostRegistration> sources, string hostPattern, string topicName)
        {
            return sources?.Where(s => (s.SlaveTopics?.Any(t => t.Name == topicName) ?? false) && s.HostPath.IsPatternMatch(hostPattern)) ?? System.Array.Empty<HostRegistration>();
        }



        public static string AsString(this HostRegistration[] sources)
        {
            // Produces indented JSON through System.Text.Json.
            return JsonSerializer.Serialize(sources, new JsonSerializerOptions() { WriteIndented = true });
        }
    }
}
