namespace Platform
{
    /// <summary>
    /// Arrays treated as values: Add returns a new array.
    /// </summary>
    public static class ArrayItemExtensions
    {
        /// <summary>
        /// The items of source followed by item (a null source counts as empty).
        /// </summary>
        public static T[] Add<T>(this T[]? source, T item) => [.. source ?? [], item];

        /// <summary>
        /// The values joined with this separator.
        /// </summary>
        public static string Joins(this string separator, params string?[] values) => string.Join(separator, values);
    }
}
