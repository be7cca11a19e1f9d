/*
 * Provides default CRUD handlers over one EF Core entity set. The DbSet is built on first access
 * from the request's DataContext, and that first access also caches the entity's EF metadata and
 * primary key in static fields that are shared per generic type. Key-based handlers look the row
 * up with FindAsync and answer 404 with a message naming the CLR type and key values when it is
 * missing. Otherwise they apply the change and save through DataContext. The ExecuteMethodAsync
 * overloads run a key check and caller work through the ExecuteAsync extension, so a missing row
 * becomes a 404 and argument exceptions become 400 responses.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.OData;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading;

namespace Platform.OpenData.Server;

/// <summary>
/// Provides a base class for Open Data controllers that have an entity defined.
/// </summary>
public abstract class OpenDataDbEntityControllerBase<TContext, TEntity> : OpenDataDbContextControllerBase<TContext> where TContext : DbContext where TEntity : class
{
    /// <summary>
    /// Cached per closed generic type, so every controller for the same TContext and TEntity shares
    /// one key and entity type; they are filled lazily on the first use of Set.
    /// </summary>
    static protected IKey Key;
    static protected IEntityType EntityType;
    /// <summary>
    /// Made on first use: the data context comes from the request, which ASP.NET sets after the constructor.
    /// </summary>
    protected DbSet<TEntity> Set => field ??= CreateSet();

    /// <summary>
    /// Constructor
    /// </summary>
    public OpenDataDbEntityControllerBase() : base()
    {
    }

    private DbSet<TEntity> CreateSet()
    {
       // TEntity must be mapped in the context's model; otherwise FindEntityType gives null and
       // the FindPrimaryKey call below fails.
       if (EntityType == null)
        {
            EntityType = DataContext.Model.FindEntityType(typeof(TEntity));
        }

        if (Key == null)
        {
            // A keyless entity leaves Key null, so it is looked up again on each instance's first
            // use of Set and key-based lookups cannot work.
            Key = EntityType.FindPrimaryKey();
        }
        
        return DataContext.Set<TEntity>();
    }

    /// <summary>
    /// This is the CLR class name, not the EDM name, so messages show, for example, "Order" even if
    /// the entity set is routed under another name.
    /// </summary>
    protected string EntityTypeName => typeof(TEntity).Name;
    
    /// <summary>
    /// When we don't want to hard code the default implementation
    /// </summary>
    protected Task<IActionResult> DefaultGetAsync(CancellationToken cancellationToken)
    {
        // The query is not run here; it is only enumerated when the Ok result is written to the
        // response.
        return Task.FromResult<IActionResult>(Ok(Set.AsQueryable()));
    }

    protected Task<IActionResult> DefaultGetAsync(object[] key, CancellationToken cancellationToken)
    {
        // Set is evaluated before Key.Properties, so the getter has already filled the static Key
        // on a cold first call. SingleResult wraps a query of zero or one row.
        return Task.FromResult<IActionResult>(Ok(SingleResult.Create(Set.Where(Key.Properties, key))));
    }

    protected async Task<IActionResult> DefaultPostAsync(TEntity entity, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        Set.Add(entity);

        if (!HttpContext.ODataFeature().IsBatchRequest())
        {
            await DataContext.SaveChangesAsync(cancellationToken);
        }

        return Created(entity);
    }

    protected async Task<IActionResult> DefaultPutAsync(object[] key, Delta<TEntity> entity, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Key values must be in primary key order. FindAsync returns a tracked instance without a
        // query when one exists, and null when no row matches.
        TEntity current = await Set.FindAsync(key, cancellationToken);
        if (current == null)
        {
            // For example, with type Order and key [5] the body is "Order not found with id = [ 5
            // ]'".
            return NotFound(EntityTypeName + " not found with id = [ " + string.Join(", ", key) + " ]'");
        }

        // Put overwrites every property of the tracked entity, so properties absent from the body
        // take the values the delta holds for them, not the stored ones.
        entity.Put(current);

        if (!HttpContext.ODataFeature().IsBatchRequest())
        {
            await DataContext.SaveChangesAsync(cancellationToken);
        }

        return Updated(current);
    }

    protected async Task<IActionResult> DefaultPatchAsync(object[] key, Delta<TEntity> entity, CancellationToken cancellationToken)
    {
        // A null delta returns a bare 200 before the model state or the key is checked, so no
        // lookup or save happens.
        if (entity == null)
        {
            return Ok();
        }

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        TEntity current = await Set.FindAsync(key, cancellationToken);
        if (current == null)
        {
            return NotFound(EntityTypeName + " not found with id = [ " + string.Join(", ", key) + " ]'");
        }

        // Patch copies only the properties that the request actually set onto the tracked entity.
        entity.Patch(current);

        if (!HttpContext.ODataFeature().IsBatchRequest())
        {
            await DataContext.SaveChangesAsync(cancellationToken);
        }

        return Updated(current);
    }

    protected async Task<IActionResult> DefaultDeleteAsync(object[] key, CancellationToken cancellationToken)
    {
        TEntity current = await Set.FindAsync(key, cancellationToken);
        if (current == null)
        {
            return NotFound(EntityTypeName + " not found with id = [ " + string.Join(", ", key) + " ]'");
        }

        Set.Remove(current);

        if (!HttpContext.ODataFeature().IsBatchRequest())
        {
            await DataContext.SaveChangesAsync(cancellationToken);
        }

        // A successful delete answers 204 with no body.
        return NoContent();
    }
    /// <summary>
    /// Inside ExecuteAsync, the KeyNotFoundException thrown below becomes a NotFound result
    /// carrying the same message, and success becomes a bare Ok.
    /// </summary>
    protected async Task<IActionResult> ExecuteMethodAsync(object[] key, Func<TEntity, Task> action, CancellationToken cancellationToken)
    {
        return await this.ExecuteAsync(async () =>
        {
            TEntity current = await Set.FindAsync(key, cancellationToken);
            if (current == null)
            {
                throw new KeyNotFoundException(EntityTypeName + " not found with id = [ " + string.Join(", ", key) + " ]'");
            }

            await action(current);
        });
    }

    
    /// <summary>
    /// The found entity is not passed to func; the lookup only gates the call. Func's result is
    /// returned wrapped in Ok, even when it is null.
    /// </summary>
    protected async Task<IActionResult> ExecuteMethodAsync<TResult>(object[] key, Func<Task<TResult>> func, CancellationToken cancellationToken)
    {
        return await this.ExecuteAsync(async () =>
        {
            TEntity current = await Set.FindAsync(key, cancellationToken);
            if (current == null)
            {
                throw new KeyNotFoundException(EntityTypeName + " not found with id = [ " + string.Join(", ", key) + " ]'");
            }

            TResult result = await func();

            return result;
        });
    }
}
