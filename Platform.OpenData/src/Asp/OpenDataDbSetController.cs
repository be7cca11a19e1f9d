/*
 * Exposes an Entity Framework DbSet as a generic OData controller whose virtual handlers read,
 * create, patch, replace and delete entities, for subclasses to call or override. The constructor
 * resolves the set and the primary-key properties once, and handlers take key values as an object
 * array in that key's order. Post, patch and put reject an invalid model state with 400 before
 * touching the context. Patch and put save through SaveChangesAsync, which turns a concurrency
 * conflict on a row deleted in the meantime into 404; post and delete save directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.Asp;

public class OpenDataDbSetController<TEntity>: ODataController where TEntity: class {

    #region -	Fields	-

    protected readonly DbContext       DataContext;
    protected readonly DbSet<TEntity>  DataSet;
    /// <summary>
    /// Primary-key properties in the model's key order; GetKey reads values in this same order, so
    /// composite keys line up with the route's key values.
    /// </summary>
    protected readonly IProperty[]     Key;

    #endregion


    #region -	Constructors (public)	-

    public OpenDataDbSetController(DbContext context) {
        DataContext = context;
        DataSet     = DataContext.Set<TEntity>();
        // The null-forgiving operators do not check anything, so a TEntity that is missing from
        // the model or has no primary key throws here.
        Key         = DataContext.Model.FindEntityType(typeof(TEntity))!.FindPrimaryKey()!.Properties.ToArray();
    }

    #endregion


    #region -	Handlers (protected) -

    protected virtual IQueryable<TEntity> OnGet() {
        return DataSet;
    }

    /// <summary>
    /// Find checks entities already tracked by the context before querying the database; the result
    /// wraps zero or one entity.
    /// </summary>
    protected virtual SingleResult<TEntity> OnGet(object[] keyValues) {
        var list    = new List<TEntity>();
        var current = DataContext.Set<TEntity>().Find(keyValues);

        if (current is not null) {
            list.Add(current);
        }

        return SingleResult.Create(list.AsQueryable());
    }

    protected virtual async Task<IActionResult> OnPostAsync(TEntity entity, CancellationToken cancellationToken) {
        if (!ModelState.IsValid) {
            return BadRequest(ModelState);
        }

        await DataSet.AddAsync(entity, cancellationToken);
        await DataContext.SaveChangesAsync(cancellationToken);

        return Created(entity);
    }

    protected virtual async Task<IActionResult> OnPatchAsync(object[] keyValues, Delta<TEntity> delta, CancellationToken cancellationToken) {
        if (!ModelState.IsValid) {
            return BadRequest(ModelState);
        }

        var current = await DataContext.Set<TEntity>().FindAsync(keyValues, cancellationToken);
        if (current is null) {
            return NotFound();
        }

        delta.Patch(current);
        return await SaveChangesAsync(current, cancellationToken);
    }

    protected virtual async Task<IActionResult> OnPutAsync(object[] keyValues, TEntity entity, CancellationToken cancellationToken) {
        if (!ModelState.IsValid) {
            return BadRequest(ModelState);
        }

        // Entry on an untracked entity does not attach it yet; setting its state to Modified below
        // attaches it with every property marked changed.
        var current = DataContext.Entry(entity);
        // Route key and body key must match, e.g. route [5] with a body key of 6 gives 400.
        if (!AreKeysEqual(keyValues, GetKey(current))) {
            return BadRequest();
        }

        current.State = EntityState.Modified;
        return await SaveChangesAsync(entity, cancellationToken);
    }

    protected virtual async Task<IActionResult> OnDeleteAsync(object[] keyValues, CancellationToken cancellationToken) {
        var current = await DataContext.Set<TEntity>().FindAsync(keyValues, cancellationToken);

        if (current is null) {
            return NotFound();
        }

        DataSet.Remove(current);
        await DataContext.SaveChangesAsync(cancellationToken);

        return NoContent();
    }

    #endregion


    #region -	Functions (protected)	-

    protected virtual object[] GetKey(EntityEntry<TEntity> entity) {
        var output = new List<object>();

        foreach (var key in Key) {
            output.Add(entity.CurrentValues[key]);
        }

        return output.ToArray();
    }

    protected virtual bool AreKeysEqual(object[] source, object[] target) {
        if (source is null || target is null) {
            return false;
        }

        if (source.Length != target.Length) {
            return false;
        }

        for (var i = 0; i< source.Length; i++) {
            // object.Equals on boxed values is type-sensitive, so an int 5 and a long 5 compare
            // unequal.
            if (!object.Equals(source[i], target[i])) {
                return false;
            }
        }

        return true;
    }

    protected virtual async Task<IActionResult> SaveChangesAsync(TEntity entity, CancellationToken cancellationToken) {
        var current = DataContext.Entry(entity);

        try {
            await DataContext.SaveChangesAsync(cancellationToken);
            return Updated(entity);
        }
        catch (DbUpdateConcurrencyException) {
            // Reloading a row that no longer exists leaves the entry Detached, which is how a
            // deleted row is told apart from a changed one.
            await current.ReloadAsync(cancellationToken);

            if (current.State == EntityState.Detached) {
                return NotFound();
            }
            else {
                // A conflict on a row that still exists is rethrown unchanged.
                throw;
            }
        }
    }

    #endregion

}
