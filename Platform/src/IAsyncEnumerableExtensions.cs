/*
 * Lazily drops null elements from an async sequence; the Select is an identity projection.
 */
using System.Collections.Generic;
using System.Linq;

namespace Platform;

public static class IAsyncEnumerableExtensions {
    public static IAsyncEnumerable<TEntity> WhereNotNull<TEntity>(this IAsyncEnumerable<TEntity> source) {
        return source.Where((TEntity e) => e != null).Select(e => e);
    }
}
