using System.Collections;
using System.Linq.Expressions;

namespace Platform;

/// <summary>
/// The i enumerable extensions.
/// </summary>
public static class IEnumerableExtensions
{

    /// <summary>
    /// The none.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public static bool None<TEntity>(this IEnumerable<TEntity> source) => !source.Any();

    /// <summary>
    /// The none.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="condition">
    /// The condition.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="bool"/>.
    /// </returns>
    public static bool None<TEntity>(this IEnumerable<TEntity> source, Func<TEntity, bool> condition) => !source.Any(condition);

    /// <summary>
    /// The where not null.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<TEntity> WhereNotNull<TEntity>(this IEnumerable<TEntity> source) => source.Where(e => e != null).Cast<TEntity>();

    /// <summary>
    /// The take after last.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="condition">
    /// The condition.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<TEntity> TakeAfterLast<TEntity>(this IEnumerable<TEntity> source, Func<TEntity, bool> condition)
    {
        // Holds the items seen since the most recent match; when the source has no match at all,
        // the whole source is returned.
        var list = new List<TEntity>();
        foreach (var e in source)
        {
            if (condition(e))
            {
                // A match discards everything collected so far, so only the items after the last
                // match survive. For 1,X,2,X,3 with X matching, the result is 3.
                list.Clear();
            }
            else
            {
                // Matching items are never kept here, unlike TakeFromLast, which keeps the last
                // match as the first item.
                list.Add(e);
            }
        }

        return list;
    }

    /// <summary>
    /// The take from last.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="condition">
    /// The condition.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<TEntity> TakeFromLast<TEntity>(this IEnumerable<TEntity> source, Func<TEntity, bool> condition)
    {
        // Same scan as TakeAfterLast, except that the last matching item starts the result. For
        // 1,X,2,X,3 the result is X,3.
        var list = new List<TEntity>();
        foreach (var e in source)
        {
            if (condition(e))
            {
                list.Clear();
            }

            // Runs after the Clear, so the matching item itself becomes the first element of the
            // fresh list.
            list.Add(e);
        }

        return list;
    }

    /// <summary>
    /// The count per distinct item.
    /// </summary>
    /// <param name="items">
    /// The items.
    /// </param>
    /// <param name="comparer">
    /// The comparer.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <returns>
    /// The <see cref="Dictionary"/>.
    /// </returns>
    public static Dictionary<TItem, int> CountPerDistinctItem<TItem>(this IEnumerable<TItem> items, IEqualityComparer<TItem> comparer = null)
    {
        // A null comparer gives the default equality for TItem. A null item throws here, because
        // Dictionary rejects null keys.
        var counts = new Dictionary<TItem, int>(comparer);

        foreach (var item in items)
        {
            if (counts.ContainsKey(item))
            {
                counts[item]++;
            }
            else
            {
                counts[item] = 1;
            }
        }

        return counts;
    }

    /// <summary>
    /// The intersect collection with duplicates.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="target">
    /// The target.
    /// </param>
    /// <param name="comparer">
    /// The comparer.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<TItem> IntersectCollectionWithDuplicates<TItem>(this IEnumerable<TItem> source, IEnumerable<TItem> target, IEqualityComparer<TItem> comparer = null)
    {
        // The counts are consumed as the source is walked, so each target occurrence can match at
        // most one source occurrence.
        var targetCount = target.CountPerDistinctItem(comparer);
        foreach (var c in source)
        {
            if (targetCount.ContainsKey(c))
            {
                // Decrements first and then removes the key at zero, so a later equal source item
                // fails ContainsKey and is not yielded. For source a,a,a and target a,a, the
                // result is a,a.
                if (--targetCount[c] == 0)
                {
                    targetCount.Remove(c);
                }

                // The source order and source instances are kept; only the multiplicity is limited
                // by the target.
                yield return c;
            }
        }
    }

    /// <summary>
    /// The where sequencial async.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="where">
    /// The where.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token.
    /// </param>
    /// <typeparam name="TSource">
    /// </typeparam>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public static async Task<IEnumerable<TSource>> WhereSequencialAsync<TSource>(
        this IEnumerable<TSource> source,
        Func<TSource, CancellationToken, Task<bool>> where,
        CancellationToken cancellationToken
    )
    {
        // Each predicate is awaited before the next item starts, so calls never overlap and
        // results keep source order.
        var result = new List<TSource>();
        foreach (var item in source)
        {
            if (await where(item, cancellationToken))
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>
    /// The where parallel async.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="where">
    /// The where.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token.
    /// </param>
    /// <typeparam name="TSource">
    /// </typeparam>
    /// <typeparam name="TResult">
    /// </typeparam>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public static async Task<IEnumerable<TSource>> WhereParallelAsync<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, CancellationToken, Task<bool>> where,
        CancellationToken cancellationToken
    ) =>
        (await Task.WhenAll(source
                .Select(item => where(item, cancellationToken)
                    .ContinueWith(t => new Tuple<bool, TSource>(t.Result, item)))
                .ToList()))
            .Where(item => item.Item1)
            .Select(item => item.Item2);

    /// <summary>
    /// The select sequencial async.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="select">
    /// The select.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token.
    /// </param>
    /// <typeparam name="TSource">
    /// </typeparam>
    /// <typeparam name="TResult">
    /// </typeparam>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public static async Task<IEnumerable<TResult>> SelectSequencialAsync<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, CancellationToken, Task<TResult>> select,
        CancellationToken cancellationToken
    )
    {
        // Each selector is awaited in turn, so the output order matches the source and the
        // selectors never run concurrently.
        var result = new List<TResult>();
        foreach (var e in source)
        {
            result.Add(await select(e, cancellationToken));
        }

        return result;
    }

    /// <summary>
    /// The select parallel async.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="select">
    /// The select.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token.
    /// </param>
    /// <typeparam name="TSource">
    /// </typeparam>
    /// <typeparam name="TResult">
    /// </typeparam>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public static async Task<IEnumerable<TResult>> SelectParallelAsync<TSource, TResult>(
        this IEnumerable<TSource> source,
        Func<TSource, CancellationToken, Task<TResult>> select,
        CancellationToken cancellationToken
    ) => await Task.WhenAll(source.Select(s => select(s, cancellationToken)).ToList());

    /// <summary>
    /// The min or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="T"/>.
    /// </returns>
    public static T MinOrDefault<T>(this IEnumerable<T> source, T value) => source.Count() == 0 ? value : source.Min();

    /// <summary>
    /// The min or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="accesser">
    /// The accesser.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <typeparam name="U">
    /// </typeparam>
    /// <returns>
    /// The <see cref="U"/>.
    /// </returns>
    public static U MinOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> accesser, U value) => source.Count() == 0 ? value : source.Min(accesser);

    /// <summary>
    /// The max or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="T"/>.
    /// </returns>
    public static T MaxOrDefault<T>(this IEnumerable<T> source, T value) => source.Count() == 0 ? value : source.Max();

    /// <summary>
    /// The max or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="accesser">
    /// The accesser.
    /// </param>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <typeparam name="U">
    /// </typeparam>
    /// <returns>
    /// The <see cref="U"/>.
    /// </returns>
    public static U MaxOrDefault<T, U>(this IEnumerable<T> source, Func<T, U> accesser, U value) => source.Count() == 0 ? value : source.Max(accesser);

    /// <summary>
    /// The for each.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="action">
    /// The action.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var e in source)
        {
            action(e);
        }
    }

    /// <summary>
    /// The join distinct.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="seperator">
    /// The seperator.
    /// </param>
    /// <param name="format">
    /// The format.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    [Obsolete("Use ToStringDistinct()")]
    public static string JoinDistinct<T>(this IEnumerable<T> source, string seperator, string format = null) => ToStringDistinct(source, seperator, format);

    /// <summary>
    /// The join distinct.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="seperator">
    /// The seperator.
    /// </param>
    /// <param name="format">
    /// The format.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    public static string ToStringDistinct<T>(this IEnumerable<T> source, string seperator, string format = null)
    {
        // A null source is treated as empty and gives an empty string rather than throwing.
        if (source == null)
        {
            return "";
        }

        // Nulls and whitespace-only strings are dropped before formatting. Distinct compares the
        // formatted strings, so two items that format alike appear once, and the first one seen
        // keeps its position.
        var values = source.Where(o => o != null && !(o is string s && string.IsNullOrWhiteSpace(s))).Select(s => string.Format(format ?? "{0}", s.ToString())).Distinct();
        return string.Join(seperator, values);
    }

    /// <summary>
    /// The format list.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="prefix">
    /// The prefix.
    /// </param>
    /// <param name="args">
    /// The args.
    /// </param>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<string> FormatList(this IEnumerable<string> source, string prefix, params object[] args)
    {
        // The prefix is formatted first so that the margin below matches its rendered width, not
        // the width of the template.
        prefix = string.Format(prefix, args);

        var margin = new string(' ', prefix.Length);
        // Only the first line gets the prefix; the other lines are indented by the same number of
        // spaces. For a prefix "Err: ", lines 2 and up start with 5 spaces. The source is
        // enumerated twice.
        return source.Take(1).Select(s => prefix + s)
            .Concat(source.Skip(1).Select(s => margin + s));
    }

    /// <summary>
    /// The to string.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="seperator">
    /// The seperator.
    /// </param>
    /// <param name="formatString">
    /// The format string.
    /// </param>
    /// <param name="conditionalFormatting">
    /// The conditional formatting.
    /// </param>
    /// <param name="maxItems">
    /// The max items.
    /// </param>
    /// <param name="itemFormatter">
    /// The item formatter.
    /// </param>
    /// <typeparam name="TItem">
    /// </typeparam>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    public static string ToString<TItem>(
        this IEnumerable<TItem> source,
        string seperator,
        string formatString = "{0}",
        bool conditionalFormatting = false,
        int maxItems = 3,
        Func<TItem, string> itemFormatter = null
    )
    {
        // Null items and items that format to whitespace are removed before counting, so they
        // affect neither the count nor the shape of the output.
        var items = source.Select(o => (itemFormatter ?? (o => o != null ? o.ToString() : "")).Invoke(o)).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();

        // With conditionalFormatting, zero items give "" and one item gives the bare item without
        // formatString. A count below maxItems joins all items with seperator; otherwise the result
        // is first..Nx..last. For a,b,c,d with the default maxItems of 3, this gives "a..4x..d".
        return items.Count() switch
        {
            0 => conditionalFormatting
            ? ""
            : string.Format(formatString, ""),
            1 => conditionalFormatting
            ? items.First()
            : string.Format(formatString, items.First()),
            { } n when n < maxItems => string.Format(formatString, string.Join(seperator, items)),
            { } n => string.Format(formatString, $"{items.First()}..{n}x..{items.Last()}"),
        };
    }

    /// <summary>
    /// The singular or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="predicate">
    /// The predicate.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="T"/>.
    /// </returns>
    public static T SingularOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        var filteredSource = source.Where(predicate);
        // Count enumerates the whole filtered sequence, so both zero matches and several matches
        // give default instead of throwing.
        if (filteredSource.Count() == 1)
        {
            return filteredSource.First();
        }

        return default;
    }

    /// <summary>
    /// The singular or default.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="T"/>.
    /// </returns>
    public static T SingularOrDefault<T>(this IEnumerable<T> source)
    {
        // Returns default for both empty and multi-item sources, whereas Single throws.
        if (source.Count() == 1)
        {
            return source.First();
        }

        return default;
    }

    /// <summary>
    /// The merge.
    /// </summary>
    /// <param name="collection1">
    /// The collection 1.
    /// </param>
    /// <param name="collection2">
    /// The collection 2.
    /// </param>
    /// <typeparam name="TKey">
    /// </typeparam>
    /// <typeparam name="TValue">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<Tuple<TKey, TValue>> Merge<TKey, TValue>(this IEnumerable<TKey> collection1, IEnumerable<TValue> collection2)
    {
        // Materialised so that both lists can be indexed. The result length always equals
        // collection1's length.
        var c1 = collection1.ToList();
        var c2 = collection2.ToList();
        for (var i = 0; i < c1.Count; i++)
        {
            // Missing entries in collection2 are padded with default, and any extra entries in
            // collection2 are dropped.
            yield return new Tuple<TKey, TValue>(c1[i], i < c2.Count ? c2[i] : default);
        }
    }

    /// <summary>
    /// The symetric difference.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="other">
    /// The other.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<T> SymetricDifference<T>(this IEnumerable<T> source, IEnumerable<T> other) => source.Except(other).Concat(other.Except(source));

    /// <summary>
    /// The symetric difference.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="other">
    /// The other.
    /// </param>
    /// <param name="comparer">
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<T> SymetricDifference<T>(this IEnumerable<T> source, IEnumerable<T> other, IEqualityComparer<T> comparer) => source.Except(other, comparer).Concat(other.Except(source, comparer));

    /// <summary>
    /// The longest common prefix.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="caseInsensitive">
    /// The case insensitive.
    /// </param>
    /// <returns>
    /// The <see cref="string"/>.
    /// </returns>
    public static string LongestCommonPrefix(this IEnumerable<string> source, bool caseInsensitive)
    {
        // An empty source, or any empty string in it, gives an empty prefix.
        if (source.Count() == 0)
        {
            return "";
        }

        var min = source.Min(s => s.Length);
        if (min == 0)
        {
            return "";
        }

        // The prefix can be no longer than the shortest string, so the candidate is cut from the
        // first string at that length.
        var original = source.First().Substring(0, min);
        if (caseInsensitive)
        {
            // The first string is upper-cased here, so in case-insensitive mode the returned
            // prefix is in upper case, not in its original casing.
            original = original.ToUpper();
            for (var i = 0; i < min; i++)
            {
                // The first element is skipped because it is the one the candidate was taken from.
                if (source.Skip(1).Any(s => char.ToUpper(s[i]) != original[i]))
                {
                    return original.Substring(0, i);
                }
            }
        }
        else
        {
            for (var i = 0; i < min; i++)
            {
                if (source.Skip(1).Any(s => s[i] != original[i]))
                {
                    return original.Substring(0, i);
                }
            }
        }

        return original;
    }
    /// <summary>
    /// The cartesian product.
    /// </summary>
    /// <param name="sequences">
    /// The sequences.
    /// </param>
    /// <typeparam name="T">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IEnumerable"/>.
    /// </returns>
    public static IEnumerable<IEnumerable<T>> CartesianProduct<T>(this IEnumerable<IEnumerable<T>> sequences) =>
        sequences.Aggregate<IEnumerable<T>, IEnumerable<IEnumerable<T>>>(new IEnumerable<T>[] { Enumerable.Empty<T>() },
            (accumulator, sequence) =>
                accumulator.SelectMany(accSeq => sequence,
                    (accseq, item) => accseq.Concat(new[] { item })
        )
    );
}
