/*
 * Matches colon-separated host paths against patterns and decides whether two message bus option
 * trees are alike. The comparison descends from MessageBusOptions through the client dictionary
 * and the server and client settings down to string arrays. At every level two nulls count as
 * alike, a single null as unlike, and differing counts or lengths as unlike. Leaf strings are
 * compared with the string overload of IsLike.
 */
using Platform.Extensions;
using Platform.MessageBus.Models;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// MessageBus extension methods
    /// </summary>
    public static class MessageBusExtensions
    {
        /// <summary>
        /// Works segment by segment: an empty pattern segment is a wildcard, and a non-empty one
        /// needs a non-empty name segment that it IsLike. Pattern "svc::" matches "svc:h:1", but
        /// pattern "svc:h" rejects "svc" because segment 1 is absent.
        /// </summary>
        public static bool IsPatternMatch(this string name, string pattern)
        {
            // A null name never matches, not even against an empty pattern.
            if (name == null) return false;
            if (string.IsNullOrEmpty(pattern)) return true;

            var __name_parts    = name.Split(':');
            var __pattern_parts = pattern.Split(':');

            // The loop runs over the longer length, but only pattern positions can fail, so extra
            // name segments are accepted.
            for (int i = 0; i < Math.Max(__name_parts.Length, __pattern_parts.Length); i++)
            {
                if (i < __pattern_parts.Length && !string.IsNullOrEmpty(__pattern_parts[i]))
                {
                    if (i >= __name_parts.Length || string.IsNullOrEmpty(__name_parts[i])) return false;
                    if (!__pattern_parts[i].IsLike(__name_parts[i])) return false;
                }
            }

            return true;
        }









        public static bool IsLike(this MessageBusOptions source, MessageBusOptions target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;

            // All five parts must be alike, and the first mismatch returns false.
            if (!source.HostName.IsLike(target.HostName)) return false;
            if (!source.ServiceName.IsLike(target.ServiceName)) return false;
            if (!source.InstanceName.IsLike(target.InstanceName)) return false;
            if (!source.Clients.IsLike(target.Clients)) return false;
            if (!source.Server.IsLike(target.Server)) return false;


            return true;
        }




        public static bool IsLike(this Dictionary<string, MessageBusOptionsClient> source, Dictionary<string, MessageBusOptionsClient> target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;
            // With equal counts, every source key must also be found in target with a like value.
            if (source.Count != target.Count) return false;

            foreach (var key_value in source)
            {
                if (!target.TryGetValue(key_value.Key, out var __options))
                {
                    return false;
                }
                else
                {
                    if (!key_value.Value.IsLike(__options)) return false;
                }
            }

            return true;
        }




        /// <summary>
        /// Servers are compared only by their Addresses.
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
        /// Clients must match on addresses, username and password.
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




        public static bool IsLike(this Dictionary<string, string> source, Dictionary<string, string> target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;
            // Equal counts plus every source key found in target with a like string value.
            if (source.Count != target.Count) return false;

            foreach (var key_value in source)
            {
                if (!target.TryGetValue(key_value.Key, out var __target))
                {
                    return false;
                }
                else
                {
                    if (!key_value.Value.IsLike(__target)) return false;
                }
            }

            return true;
        }






        /// <summary>
        /// Inner arrays are compared pairwise in order, so the same arrays in a different order are
        /// unlike.
        /// </summary>
        public static bool IsLike(this string[][] source, string[][] target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;
            if (source.Length != target.Length) return false;

            for (int i = 0; i < source.Length; i++)
            {
                if (!source[i].IsLike(target[i])) return false;
            }

            return true;
        }


        /// <summary>
        /// Order matters: ["a","b"] and ["b","a"] are unlike, because elements are compared by
        /// position.
        /// </summary>
        public static bool IsLike(this string[] source, string[] target)
        {
            if (source == null && target == null) return true;
            if (source != null && target == null) return false;
            if (source == null && target != null) return false;
            if (source.Length != target.Length) return false;

            for (int i = 0; i < source.Length; i++)
            {
                if (!source[i].IsLike(target[i])) return false;
            }

            return true;
        }
    }
}
