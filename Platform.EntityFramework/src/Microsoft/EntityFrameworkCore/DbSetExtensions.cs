/*
 * Adds lookup helpers to DbSet: one searches entities already tracked by the context before
 * querying the database, and the others pass one to three key values to FindAsync as an object
 * array.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.EntityFrameworkCore;

public static class DbSetExtensions
{
    public async static Task<TEntity> FindFirstOrDefaultAsync<TEntity>(this DbSet<TEntity> dbset, Expression<Func<TEntity, bool>> condition, CancellationToken cancellationToken) where TEntity : class
    {
        // Compiling the expression lets it run over tracked entities in memory, so a tracked match
        // returns without a database query.
        var local = dbset.Local.FirstOrDefault(condition.Compile());
        if (local != null) return local;

        return await dbset.FirstOrDefaultAsync(condition, cancellationToken);
    }

    public static ValueTask<TEntity> FindOneAsync<TEntity, TKey>(this DbSet<TEntity> dbset, TKey id, CancellationToken cancellationToken) where TEntity : class
    {
        return dbset.FindAsync(new object[] { id }, cancellationToken);
    }

    /// <summary>
    /// The values must follow the order of the entity's composite key properties, since FindAsync
    /// matches them by position.
    /// </summary>
    public static ValueTask<TEntity> FindOneAsync<TEntity, TKey1, TKey2>(this DbSet<TEntity> dbset, TKey1 id1, TKey2 id2, CancellationToken cancellationToken) where TEntity : class
    {
        return dbset.FindAsync(new object[] { id1, id2 }, cancellationToken);
    }

    public static ValueTask<TEntity> FindOneAsync<TEntity, TKey1, TKey2, TKey3>(this DbSet<TEntity> dbset, TKey1 id1, TKey2 id2, TKey3 id3, CancellationToken cancellationToken) where TEntity : class
    {
        return dbset.FindAsync(new object[] { id1, id2, id3 }, cancellationToken);
    }
}
