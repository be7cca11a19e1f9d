namespace Platform.Collections.Arrays
{
    /// <summary>
    /// Arrays treated as values: each call returns a new array.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// The items of source followed by the given items (a null source counts as empty).
        /// </summary>
        public static T[] Add<T>(this T[]? source, T[] items) => (source ?? Array.Empty<T>()).Concat(items).ToArray();

        /// <summary>
        /// The items of source without those equal to item (a null source gives null).
        /// </summary>
        public static T[]? Remove<T>(this T[]? source, T item) => source?.Where(s => !EqualityComparer<T>.Default.Equals(s, item)).ToArray();
    }
}
