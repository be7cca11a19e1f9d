/*
 * Provides protected create, read, update and delete helpers for REST controllers over one Entity
 * Framework entity type, leaving routes and action attributes to subclasses. The constructor reads
 * the entity's primary-key properties from the context model once. Put and Post use those
 * properties to build route values for a "Get" plus entity-name action. Each write saves through
 * the shared context at once, and reads go through FindAsync, which expects key values in
 * primary-key order.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Platform.Asp;

public abstract class DbContextRestControllerBase<TEntity> : ControllerBase where TEntity : class
{
    protected readonly DbContext _context;
    private readonly IEntityType _entityType;

    private IEnumerable<IProperty> _primaryKey;

    public DbContextRestControllerBase(DbContext context)
    {
        _context = context;

        // FindEntityType returns null for a type the model does not map, and the next line would
        // then throw, so subclasses only work for mapped, keyed entity types.
        _entityType = _context.Model.FindEntityType(typeof(TEntity));

        _primaryKey = _entityType.FindPrimaryKey().Properties;
    }

    /// <summary>
    /// Builds the target action name for CreatedAtAction and AcceptedAtAction; for an entity type
    /// Order, a subclass needs an action named GetOrder.
    /// </summary>
    protected virtual string EntityName => typeof(TEntity).Name;

    protected async Task<ActionResult<DbContextRestResult<TEntity>>> GetEntitiesAsync(DbContextRestSelection selection, CancellationToken cancellationToken)
    {
        // The selection is handed unchanged to the QueryAsync extension on the entity set.
        return await _context.Set<TEntity>().QueryAsync(selection, cancellationToken);
    }

    protected async Task<ActionResult<TEntity>> GetEntityAsync(object[] key, CancellationToken cancellationToken)
    {
        TEntity entity = await _context.Set<TEntity>().FindAsync(key, cancellationToken);

        if (entity == null)
        {
            return NotFound();
        }

        return entity;
    }

    protected async Task<IActionResult> PutEntityAsync(object[] key, TEntity entity, CancellationToken cancellationToken)
    {
        EntityEntry<TEntity> entry = _context.Entry(entity);

        // Returns 400 Bad Request when HasPropertyValues is false for the key properties and the
        // supplied key, before anything is attached or saved.
        if (!entry.HasPropertyValues(_primaryKey, key))
        {
            return BadRequest();
        }

        // Setting the state to Modified marks every mapped property as changed, so the save writes
        // all columns from the body.
        entry.State = EntityState.Modified;

        try
        {
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Entity Framework raises this exception when the update affects no row; the method
            // answers 404 only when a lookup by key finds nothing, and otherwise rethrows.
            if (!await EntityExistsAsync(key, cancellationToken))
            {
                return NotFound();
            }
            else
            {
                throw;
            }
        }

        // An ExpandoObject used as a dictionary lets key property names become route value names
        // at runtime; a key Id of 5 yields the route value Id=5.
        IDictionary<string, object> routeValues = new System.Dynamic.ExpandoObject();

        foreach (IProperty keyProperty in _primaryKey)
        {
            routeValues.TryAdd(keyProperty.Name, entry.CurrentValues[keyProperty]);
        }

        return AcceptedAtAction(string.Concat("Get", EntityName), routeValues, entity);
    }

    protected async Task<ActionResult<TEntity>> PostEntityAsync(TEntity entity, CancellationToken cancellationToken)
    {
        _context.Set<TEntity>().Add(entity);

        await _context.SaveChangesAsync(cancellationToken);

        IDictionary<string, object> routeValues = new System.Dynamic.ExpandoObject();

        // The entry is read after SaveChangesAsync so that database-generated key values are
        // already in CurrentValues.
        EntityEntry<TEntity> entry = _context.Entry(entity);

        foreach (IProperty keyProperty in _primaryKey)
        {
            routeValues.TryAdd(keyProperty.Name, entry.CurrentValues[keyProperty]);
        }

        return CreatedAtAction(string.Concat("Get", EntityName), routeValues, entity);
    }

    protected async Task<ActionResult<TEntity>> DeleteEntityAsync(object[] key, CancellationToken cancellationToken)
    {
        TEntity entity = await _context.Set<TEntity>().FindAsync(key, cancellationToken);

        if (entity == null)
        {
            return NotFound();
        }

        _context.Set<TEntity>().Remove(entity);

        await _context.SaveChangesAsync(cancellationToken);

        // The removed entity is returned as the response body.
        return entity;
    }

    private async Task<bool> EntityExistsAsync(object[] key, CancellationToken cancellationToken)
    {
        return await _context.Set<TEntity>().FindAsync(key, cancellationToken) != null;
    }
}
