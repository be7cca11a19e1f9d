/*
 * Matching helpers for the bus. IsPatternMatch tests colon-separated host names against patterns,
 * and the IsLike overloads compare options field by field, down through clients, server,
 * dictionaries and arrays to the string IsLike extension. Each IsLike overload treats two nulls as
 * alike and exactly one null as unlike.
 */
using Platform.MessageBus.Implementation;
using Platform.MessageBus.Models;
using System.Collections.Generic;
using System.Text;

namespace Platform.MessageBus
{
    public static class MessageBusExtensions
    {
        /// <summary>
        /// Splits both strings on ':' and compares them segment by segment. A missing or empty
        /// pattern segment matches anything, while a non-empty one needs a non-empty name segment
        /// accepted by IsLike. Name segments past the end of the pattern are ignored. For example,
        /// pattern "::web" checks only the third segment of "h1:svc:web", and "h1:svc" fails
        /// against "h1:svc:web".
        /// </summary>
        public static bool IsPatternMatch(this string name, string pattern)
        {
            if (name == null) return false;
            // A null or empty pattern matches any non-null name.
            if (string.IsNullOrEmpty(pattern)) return true;

            var nameParts = name.Split(':');
            var patternParts = pattern.Split(':');

            for (int i = 0; i < System.Math.Max(nameParts.Length, patternParts.Length); i++)
            {
                if (i < patternParts.Length && !string.IsNullOrEmpty(patternParts[i]))
                {
                    if (i >= nameParts.Length || string.IsNullOrEmpty(nameParts[i]))
                        return false;
                    if (!patternParts[i].IsLike(nameParts[i]))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Options are alike only when host, service and instance names, the client dictionary and
        /// the server are all alike; the first difference returns false.
        /// </summary>
        public static bool IsLike(this MessageBusOptions source, MessageBusOptions target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (!(source.HostName.IsLike(target.HostName))) return false;
            if (!(source.ServiceName.IsLike(target.ServiceName))) return false;
            if (!(source.InstanceName.IsLike(target.InstanceName))) return false;

            if (!(source.Clients.IsLike(target.Clients))) return false;
            if (!(source.Server.IsLike(target.Server))) return false;

            return true;
        }

        /// <summary>
        /// Equal counts plus every source key found in target means the key sets are the same. Each
        /// matching client must also be alike.
        /// </summary>
        public static bool IsLike(this Dictionary<string, MessageBusOptionsClient> source, Dictionary<string, MessageBusOptionsClient> target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (source.Count != target.Count) return false;

            foreach (var s in source)
            {
                if (!target.TryGetValue(s.Key, out var t)) return false;
                if (!s.Value.IsLike(t)) return false;
            }

            return true;
        }

        /// <summary>
        /// Servers are compared by Addresses only.
        /// </summary>
        public static bool IsLike(this MessageBusOptionsServer source, MessageBusOptionsServer target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (!source.Addresses.IsLike(target.Addresses)) return false;

            return true;
        }

        /// <summary>
        /// Clients are compared by Addresses, Username and Password, in that order.
        /// </summary>
        public static bool IsLike(this MessageBusOptionsClient source, MessageBusOptionsClient target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (!source.Addresses.IsLike(target.Addresses)) return false;
            if (!source.Username.IsLike(target.Username)) return false;
            if (!source.Password.IsLike(target.Password)) return false;

            return true;
        }

        /// <summary>
        /// Same key-set rule as the client dictionary, with values compared through string IsLike.
        /// </summary>
        public static bool IsLike(this Dictionary<string, string> source, Dictionary<string, string> target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (source.Count != target.Count) return false;

            foreach (var s in source)
            {
                if (!target.TryGetValue(s.Key, out var t)) return false;
                if (!s.Value.IsLike(t)) return false;
            }

            return true;
        }

        /// <summary>
        /// Rows are compared by position through the string[] overload, so row order matters.
        /// </summary>
        public static bool IsLike(this string[][] source, string[][] target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (source.Length != target.Length) return false;

            for (var i = 0; i < source.Length; i++)
            {
                if (!source[i].IsLike(target[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Element i is compared only with element i, so the same strings in another order are
        /// unlike.
        /// </summary>
        public static bool IsLike(this string[] source, string[] target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            if (source.Length != target.Length) return false;

            for (var i = 0; i < source.Length; i++)
            {
                if (!source[i].IsLike(target[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Item1 is written as slave topics and Item2 as master topics, one line each with name and
        /// version. A null array adds nothing, and two nulls give an empty string.
        /// </summary>
        public static string AsString(this (TopicInfo[] Item1, TopicInfo[] Item2) source)
        {
            var sb = new StringBuilder();

            if (source.Item1 != null)
                foreach (var item in source.Item1)
                    sb.AppendLine($"Slave Topic {item.Name} ({item.Version})");

            if (source.Item2 != null)
                foreach (var item in source.Item2)
                    sb.AppendLine($"Master Topic {item.Name} ({item.Version})");

            return sb.ToString();

        }
    }
}
