/*
 * Queries host registrations flattened across all transports. It checks whether a master or slave
 * topic exists for a host pattern, and it picks the matching registration with the lowest route
 * cost.
 */
using System.Collections.Generic;
using System.Linq;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Implementation {

    public static class TransportRegistrationsExtensions {

        /// <summary>
        /// Flattens each transport's Registrations into one sequence.
        /// </summary>
        public static IEnumerable<HostRegistration> Expand(this IEnumerable<TransportRegistrations> registrations) {
            return registrations.SelectMany(r => r.Registrations);
        }

        /// <summary>
        /// Despite the name, the argument is a host pattern passed on to the pattern filter.
        /// </summary>
        public static bool HasMasterTopicForHostname(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string topic) {
            return registrations.Expand().WithMasterTopicForHostPattern(hostPattern, topic).Any();
        }

        public static bool HasSlaveTopicForHostname(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string topic) {
            return registrations.Expand().WithSlaveTopicForHostPattern(hostPattern, topic).Any();
        }

        public static HostRegistration GetCheapestSlaveRegistation(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string TopicName) {
            // Registrations without a route are dropped before ordering by route cost. OrderBy is
            // stable, so ties keep their source order, and the default value is returned when
            // nothing remains.
            return registrations.Expand().WithSlaveTopicForHostPattern(hostPattern, TopicName).Where(r => r.GetRoute() != null).OrderBy(r => r.GetRoute().Cost).FirstOrDefault();
        }

        public static HostRegistration GetCheapestMasterRegistation(this IEnumerable<TransportRegistrations> registrations, string hostPattern, string TopicName) {
            // Same selection as the slave variant, applied to master topics instead.
            return registrations.Expand().WithMasterTopicForHostPattern(hostPattern, TopicName).Where(r => r.GetRoute() != null).OrderBy(r => r.GetRoute().Cost).FirstOrDefault();
        }
    }
}
