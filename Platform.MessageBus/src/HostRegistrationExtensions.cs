/*
 * Extension methods that filter, rewrite and merge sequences of HostRegistration records, each
 * holding a host name, master and slave topic arrays and HostRoute entries. AddCost and AddRoute
 * never modify their input; they yield new registrations that share the topic arrays but get fresh
 * route arrays. The Where-based filters return an empty array for a null source and match host
 * names through IsPatternMatch or IsLike. UnLoop, AddCost and AddRoute are lazy iterators, so
 * nothing runs until the result is enumerated.
 */
using Platform.MessageBus.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Platform.MessageBus
{
    public static class HostRegistrationExtensions
    {
        /// <summary>
        /// Keeps a registration only if GetRoute is non-null once routes naming hostFullName are
        /// ignored. When such routes exist, a trimmed copy is checked, but the original
        /// registration with all its routes is yielded. Registrations with no such route are
        /// checked as they are.
        /// </summary>
        public static IEnumerable<HostRegistration> UnLoop(this IEnumerable<HostRegistration> registrations, string hostFullName)
        {
            foreach (HostRegistration registration in registrations)
                if (registration.Routes.Any(r => r.RouteFullNames.Contains(hostFullName)))
                {
                    // The copy shares the topic arrays and exists only for the GetRoute check.
                    var test = new HostRegistration()
                    {
                        HostFullName = registration.HostFullName,
                        MasterTopics = registration.MasterTopics,
                        SlaveTopics = registration.SlaveTopics,
                        Routes = registration.Routes.Where(r => !r.RouteFullNames.Contains(hostFullName)).ToArray()
                    };

                    if (test.GetRoute() != null)
                        yield return registration;
                }
                else if (registration.GetRoute() != null)
                    yield return registration;
        }

        /// <summary>
        /// Yields copies with cost added to every route's Cost while sharing the RouteFullNames
        /// arrays. For example, route costs 1 and 3 with cost 2 become 3 and 5.
        /// </summary>
        public static IEnumerable<HostRegistration> AddCost(this IEnumerable<HostRegistration> registrations, double cost)
        {
            foreach (HostRegistration registration in registrations)
                yield return new HostRegistration()
                {
                    HostFullName = registration.HostFullName,
                    MasterTopics = registration.MasterTopics,
                    SlaveTopics = registration.SlaveTopics,
                    Routes = registration.Routes.Select(route => new HostRoute()
                    {
                        RouteFullNames = route.RouteFullNames,
                        Cost = route.Cost + cost
                    }).ToArray()
                };
        }

        /// <summary>
        /// Each registration's routes go through HostRouteExtensions.AddRoute, so a registration
        /// with no routes gets a single new route of the given cost.
        /// </summary>
        public static IEnumerable<HostRegistration> AddRoute(this IEnumerable<HostRegistration> registrations, string hostFullName, double cost)
        {
            foreach (HostRegistration registration in registrations)
                yield return new HostRegistration()
                {
                    HostFullName = registration.HostFullName,
                    MasterTopics = registration.MasterTopics,
                    SlaveTopics = registration.SlaveTopics,
                    Routes = registration.Routes.AddRoute(hostFullName, cost).ToArray()
                };
        }

        /// <summary>
        /// Merges registrations that share a HostFullName using Combine, with default
        /// case-sensitive grouping. A master topic survives only if some target registration has a
        /// slave topic of that name. Hosts left with no master and no slave topics are dropped.
        /// </summary>
        public static HostRegistration[] ForTransport(this IEnumerable<HostRegistration> source, HostRegistration[] target)
        {
            return source
                .GroupBy(r => r.HostFullName)
                .Select(r => r.Combine(r.Key, target))
                .Where(r => r.MasterTopics.Any() || r.SlaveTopics.Any())
                .ToArray();
        }

        /// <summary>
        /// Unions the routes, slave topics and master topics of all sources; a null source or null
        /// array counts as empty. Distinct relies on the default equality of HostRoute and
        /// TopicInfo. With target null, the ?? true keeps every master topic.
        /// </summary>
        public static HostRegistration Combine(this IEnumerable<HostRegistration> sources, string hostFullName, HostRegistration[] target = null)
        {
            return new HostRegistration()
            {
                HostFullName = hostFullName,
                Routes = sources?.SelectMany(s => s.Routes ?? Array.Empty<HostRoute>()).Distinct().ToArray() ?? Array.Empty<HostRoute>(),
                SlaveTopics = sources?.SelectMany(s => s.SlaveTopics ?? Array.Empty<TopicInfo>()).Distinct().ToArray() ?? Array.Empty<TopicInfo>(),
                MasterTopics = sources?.SelectMany(s => s.MasterTopics ?? Array.Empty<TopicInfo>()).Distinct().Where(t => target?.WithSlaveTopic(t.Name).Any() ?? true).ToArray() ?? Array.Empty<TopicInfo>()
            };
        }

        /// <summary>
        /// A null hostFullName keeps every source; otherwise sources whose HostFullName IsLike
        /// hostFullName are removed.
        /// </summary>
        public static IEnumerable<HostRegistration> NotForHost(this IEnumerable<HostRegistration> sources, string hostFullName)
        {
            return (sources?.Where(s => hostFullName == null || !s.HostFullName.IsLike(hostFullName))) ?? Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// A null or empty pattern keeps every source with a non-null HostFullName, since
        /// IsPatternMatch returns false for a null name.
        /// </summary>
        public static IEnumerable<HostRegistration> WithHostPattern(this IEnumerable<HostRegistration> sources, string namePattern)
        {
            return (sources?.Where(s => s.HostFullName.IsPatternMatch(namePattern))) ?? Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// A null or empty pattern array keeps every source; otherwise one matching pattern is
        /// enough.
        /// </summary>
        public static IEnumerable<HostRegistration> WithHostPatterns(this IEnumerable<HostRegistration> sources, string[] namePatterns)
        {
            return (sources?.Where(s => namePatterns == null || namePatterns.Length == 0 || namePatterns.Any(h => s.HostFullName.IsPatternMatch(h)))) ?? Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// Topic names are compared exactly and case-sensitively; null SlaveTopics never matches.
        /// </summary>
        public static IEnumerable<HostRegistration> WithSlaveTopic(this IEnumerable<HostRegistration> sources, string topicName)
        {
            return (sources?.Where(s => s.SlaveTopics?.Any(t => t.Name == topicName) ?? false)) ?? Array.Empty<HostRegistration>();
        }

        public static IEnumerable<HostRegistration> WithMasterTopic(this IEnumerable<HostRegistration> sources, string topicName)
        {
            return (sources?.Where(s => s.MasterTopics?.Any(t => t.Name == topicName) ?? false)) ?? Array.Empty<HostRegistration>();
        }
        /// <summary>
        /// The topic test runs before the host-pattern test, and both must pass.
        /// </summary>
        public static IEnumerable<HostRegistration> WithMasterTopicForHostPattern(this IEnumerable<HostRegistration> sources, string namePattern, string topicName)
        {
            return (sources?.Where(s => (s.MasterTopics?.Any(t => t.Name == topicName) ?? false) && s.HostFullName.IsPatternMatch(namePattern))) ?? Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// Slave-topic counterpart of WithMasterTopicForHostPattern.
        /// </summary>
        public static IEnumerable<HostRegistration> WithSlaveTopicForHostPattern(this IEnumerable<HostRegistration> sources, string namePattern, string topicName)
        {
            return (sources?.Where(s => (s.SlaveTopics?.Any(t => t.Name == topicName) ?? false) && s.HostFullName.IsPatternMatch(namePattern))) ?? Array.Empty<HostRegistration>();
        }

        /// <summary>
        /// Produces indented JSON using System.Text.Json default property naming, with a new
        /// options object on every call.
        /// </summary>
        public static string AsString(this HostRegistration[] sources)
        {
            return JsonSerializer.Serialize(sources, new JsonSerializerOptions()
            {
                WriteIndented = true
            });
        }
    }
}
