/*
 * Builds and splits colon-separated host paths whose segments are service, hostname and instance;
 * segments missing from a split come back null.
 */
using System;
using System.Linq;

namespace Platform.MessageBus
{
    public static class Hostname
    {
        /// <summary>
        /// Trailing colons left by empty last names are trimmed, so Join("a", "b", "") yields
        /// "a:b".
        /// </summary>
        public static string Join(params string[] names) => string.Join(":", names).TrimEnd(':');

        public static void Split(this string path, out string service, out string hostname, out string instance)
        {
            var parts = path.Split(':');

            service  = parts.ElementAtOrDefault(0);
            hostname = parts.ElementAtOrDefault(1);
            instance = parts.ElementAtOrDefault(2);
        }
    }
}
