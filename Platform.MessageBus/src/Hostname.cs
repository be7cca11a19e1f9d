using System;
using System.Linq;

namespace Platform.MessageBus
{
    public static class Hostname
    {
        /// <summary>
        /// Trailing colons are trimmed, so ("svc", "host", null) gives "svc:host" rather than
        /// "svc:host:".
        /// </summary>
        public static string Join(params string[] names) => string.Join(":", names).TrimEnd(':');

        /// <summary>
        /// Missing segments come back null, so "svc" yields a null hostname and instance.
        /// </summary>
        public static void Split(this string path, out string service, out string hostname, out string instance)
        {
            var __parts = path.Split(':');

            service  = __parts.ElementAtOrDefault(0);
            hostname = __parts.ElementAtOrDefault(1);
            instance = __parts.ElementAtOrDefault(2);
        }
    }
}
