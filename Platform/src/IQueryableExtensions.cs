using System.Linq.Expressions;
namespace Platform;

/// <summary>
/// The l queryable extensions.
/// </summary>
public static class IQueryableExtensions
{
    /// <summary>
    /// The where not null.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <typeparam name="TEntity">
    /// </typeparam>
    /// <returns>
    /// The <see cref="IQueryable"/>.
    /// </returns>
    public static IQueryable<TEntity> WhereNotNull<TEntity>(this IQueryable<TEntity> source) => source.Where(e => e != null).Cast<TEntity>();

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
    public static bool None<TEntity>(this IQueryable<TEntity> source) => !source.Any();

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
    public static bool None<TEntity>(this IQueryable<TEntity> source, Func<TEntity, bool> condition) => !source.Any(condition);
}
