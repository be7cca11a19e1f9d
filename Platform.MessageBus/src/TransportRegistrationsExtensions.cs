/*
 * Queries over TransportRegistrations. Expand flattens each transport's registrations into one
 * sequence, and the other methods run the host-pattern topic filters on it, either to test for any
 * match or to pick the cheapest routed registration.
 */
using Platform.MessageBus.Models;
using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus
{
    public static class TransportRegistrationsExtensions
    {
        public static IEnumerable<HostRegistration> Expand(this IEnumerable<TransportRegistrations> registrations)
        {
            return registrations.SelectMany(r => r.Registrations);
        }

        public static bool HasMasterTopicForHostname(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string topic)
        {
            return registrations.Expand().WithMasterTopicForHostPattern(hostPattern, topic).Any();
        }

        public static bool HasSlaveTopicForHostname(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string topic)
        {
            return registrations.Expand().WithSlaveTopicForHostPattern(hostPattern, topic).Any();
        }

        /// <summary>
        /// Registrations whose GetRoute is null are dropped before sorting so Cost can be read.
        /// OrderBy is stable, so equal costs keep source order, and no match returns null.
        /// </summary>
        public static HostRegistration GetCheapestSlaveRegistation(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string TopicName)
        {
            return registrations
                .Expand()
                .WithSlaveTopicForHostPattern(hostPattern, TopicName)
                .Where(r => r.GetRoute() != null)
                .OrderBy(r => r.GetRoute().Cost)
                .FirstOrDefault();
        }

        /// <summary>
        /// Same selection as GetCheapestSlaveRegistation, but over master topics.
        /// </summary>
        public static HostRegistration GetCheapestMasterRegistation(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string TopicName)
        {
            return registrations
                .Expand()
                .WithMasterTopicForHostPattern(hostPattern, TopicName)
                .Where(r => r.GetRoute() != null)
                .OrderBy(r => r.GetRoute().Cost)
                .FirstOrDefault();
        }
    }
}
