namespace Platform.MessageBus
{
    internal static class CollectionExtensions
    {
        /// <summary>
        /// Adds each item to the collection (e.g. an HttpListener's prefixes).
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items) collection.Add(item);
        }
    }
}
