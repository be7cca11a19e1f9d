/*
 * Keeps a set as the keys of a concurrent dictionary, with an unused byte as each key's value.
 */
using System.Collections.Concurrent;

namespace Platform.Implementation
{
    /// <summary>
    /// A thread-safe set (Add, Remove, Count, ToArray).
    /// </summary>
    public class ConcurrentHashSet<T> where T : notnull
    {
        private readonly ConcurrentDictionary<T, byte> Items = new();

        public int Count => Items.Count;

        /// <summary>
        /// False when the item is already in the set.
        /// </summary>
        public bool Add(T item) => Items.TryAdd(item, 0);

        public bool Remove(T item) => Items.TryRemove(item, out _);

        public T[] ToArray() => Items.Keys.ToArray();
    }
}
