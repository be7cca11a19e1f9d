namespace Platform;

/// <summary>
/// The binary search extensions.
/// </summary>
public static class BinarySearchExtensions
{

    /// <summary>
    /// The binary search.
    /// </summary>
    /// <param name="list">
    /// The list.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <param name="comparer">
    /// The comparer.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <typeparam name="TSearch">
    /// </typeparam>
    /// <returns>
    /// The <see cref="int"/>.
    /// </returns>
    public static int BinarySearch<TItem, TSearch>(this IList<TItem> list, TSearch value, Func<TSearch, TItem, int> comparer)
    {
        if (list == null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        if (comparer == null)
        {
            throw new ArgumentNullException(nameof(comparer));
        }

        var lower = 0;
        var upper = list.Count - 1;

        while (lower <= upper)
        {
            // This form avoids the int overflow that lower + upper can cause on very large lists.
            var middle = lower + (upper - lower) / 2;
            var comparisonResult = comparer(value, list[middle]);
            if (comparisonResult < 0)
            {
                upper = middle - 1;
            }
            else if (comparisonResult > 0)
            {
                lower = middle + 1;
            }
            else
            {
                return middle;
            }
        }

        // When nothing matches, the result is the bitwise complement of the insertion point, so it
        // is always negative. For example, inserting at index 2 gives -3, and ~result recovers 2.
        // The list must be sorted consistently with the comparer.
        return ~lower;
    }

    /// <summary>
    /// The binary search.
    /// </summary>
    /// <param name="list">
    /// The list.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <returns>
    /// The <see cref="int"/>.
    /// </returns>
    public static int BinarySearch<TItem>(this IList<TItem> list, TItem value) => list.BinarySearch(value, Comparer<TItem>.Default);

    /// <summary>
    /// The binary search.
    /// </summary>
    /// <param name="list">
    /// The list.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <param name="comparer">
    /// The comparer.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <returns>
    /// The <see cref="int"/>.
    /// </returns>
    public static int BinarySearch<TItem>(this IList<TItem> list, TItem value, IComparer<TItem> comparer) => list.BinarySearch(value, comparer.Compare);
}
