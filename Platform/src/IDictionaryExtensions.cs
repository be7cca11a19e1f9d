/*
 * Lazily filters keys or key-value pairs by membership in another sequence. It also converts pair
 * sequences to a dictionary, reusing an existing Dictionary instance, and tests whether a key
 * holds a given value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform;

public static class IDictionaryExtensions {
    public static IEnumerable<KeyValuePair<TKey, TValue>> WhereKeyNotIn<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, IEnumerable<TKey> other) {
        foreach(KeyValuePair<TKey, TValue> kvp in source) {
            // other is searched once per element; Enumerable.Contains uses the collection's own
            // Contains when there is one, so a HashSet keeps this fast.
            if(!other.Contains(kvp.Key))
                yield return kvp;
        }
    }

    public static IEnumerable<KeyValuePair<TKey, TValue>> WhereKeyIn<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, IEnumerable<TKey> other) {
        foreach(KeyValuePair<TKey, TValue> kvp in source) {
            if(other.Contains(kvp.Key))
                yield return kvp;
        }
    }

    public static IEnumerable<TKey> WhereNotIn<TKey>(this IEnumerable<TKey> source, IEnumerable<TKey> other) {
        foreach(TKey key in source) {
            if(!other.Contains(key))
                yield return key;
        }
    }

    public static IEnumerable<TKey> WhereIn<TKey>(this IEnumerable<TKey> source, IEnumerable<TKey> other) {
        foreach(TKey key in source) {
            if(other.Contains(key))
                yield return key;
        }
    }

    public static Dictionary<TKey, TValue> AsDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source) {
        // An existing Dictionary is returned as the same instance, so changes reach the source.
        // Anything else is copied, and duplicate keys throw ArgumentException.
        return source as Dictionary<TKey, TValue> ?? source.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    public static IDictionary<TKey, TValue> AsIDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source) {
        // Any IDictionary other than a Dictionary is still copied.
        return source as Dictionary<TKey, TValue> ?? source.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    public static bool Contains<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue value) {
        // The static Equals handles null on either side; a missing key gives false.
        return source.TryGetValue(key, out TValue sourceValue) && Equals(sourceValue, value);
    }
}
