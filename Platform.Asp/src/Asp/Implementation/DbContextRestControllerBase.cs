/*
 * Provides REST-style create, read, update, delete and query helpers over an Entity Framework Core
 * DbContext for a single entity type, for derived controllers to call from their actions. The
 * constructor resolves the entity's model metadata and primary key properties once. The put and
 * post helpers use those key properties to check incoming keys and to build route values for the
 * resulting entity. Those route values target an action named "Get" plus EntityName, so a derived
 * controller needs such an action whose parameters match the key property names. Every helper
 * works through the shared context, and the query helper hands the selection to QueryAsync on the
 * entity set.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Asp.Implementation {
    public abstract class DbContextRestControllerBase<TEntity> : ControllerBase where TEntity : class {
        protected readonly DbContext _context;
        private readonly IEntityType _entityType;
        private IEnumerable<IProperty> _primaryKey;
        public DbContextRestControllerBase(DbContext context) {
            _context = context;
            // TEntity must be mapped in the context's model with a primary key; otherwise these
            // metadata lookups yield null and construction fails.
            _entityType = _context.Model.FindEntityType(typeof(TEntity));
            // Key properties come in primary key order, and the object[] keys passed to FindAsync
            // must follow the same order, which matters for composite keys.
            _primaryKey = _entityType.FindPrimaryKey().Properties;
        }
        #region properties
        protected virtual string EntityName { get => typeof(TEntity).Name; }
        #endregion
        #region query
        protected async Task<ActionResult<DbContextRestResult<TEntity>>> GetEntitiesAsync(DbContextRestSelection selection, CancellationToken cancellationToken) {
            return await _context.Set<TEntity>().QueryAsync(selection, cancellationToken);
        }
        #endregion
        #region get
        protected async Task<ActionResult<TEntity>> GetEntityAsync(object[] key, CancellationToken cancellationToken) {
            // FindAsync checks entities the context already tracks before querying the database,
            // and returns null when nothing matches.
            TEntity entity = await _context.Set<TEntity>().FindAsync(key, cancellationToken);
            if (entity == null) { return NotFound(); }
            return entity;
        }
        #endregion
        #region put
        /// <summary>handles put (update) requests for single entities</summary>
        /// <param name="key">unique identifier of the entity</param>
        /// <param name="entity">the entity to be updated</param>
        /// <returns>the updated entity</returns>
        protected async Task<IActionResult> PutEntityAsync(object[] key, TEntity entity, CancellationToken cancellationToken) {
            // Entry on an entity from the request body starts tracking it; setting Modified below
            // marks every property as changed, so all columns are written.
            EntityEntry<TEntity> entry = _context.Entry(entity);
            // A false result from HasPropertyValues for the key properties against the route key
            // returns 400 before the entity is marked as modified.
            if (!entry.HasPropertyValues(_primaryKey, key)) { return BadRequest(); }
            entry.State = EntityState.Modified;
            try {
                await _context.SaveChangesAsync(cancellationToken);
            } catch (DbUpdateConcurrencyException concurrencyException) {
                // A concurrency failure means no row was updated; if the entity is gone by key the
                // answer is 404, otherwise the original exception propagates.
                if (!(await EntityExistsAsync(key, cancellationToken))) { return NotFound(); }
                // ExceptionDispatchInfo rethrows with the original stack trace preserved, unlike a
                // plain throw of the caught variable.
                ExceptionDispatchInfo.Capture(concurrencyException).Throw();
            }
            // Route values are built from the current key values; for example a key property Id
            // with value 5 gives { Id = 5 }.
            var ret = new ExpandoObject();
            foreach (var primary in _primaryKey) {
                ret.TryAdd(primary.Name, entry.CurrentValues[primary]);
            }
            // Answers 202 with the entity as the body; for an entity type Order the location
            // points at the action GetOrder.
            return AcceptedAtAction("Get" + EntityName, ret, entity);
        }
        #endregion
        #region post
        /// <summary>handles post requests for single entities</summary>
        /// <returns>the newly created entity</returns>
        protected async Task<ActionResult<TEntity>> PostEntityAsync(TEntity entity, CancellationToken cancellationToken) {
            _context.Set<TEntity>().Add(entity);
            await _context.SaveChangesAsync(cancellationToken);
            // Key values are read only after SaveChangesAsync, because store-generated keys such
            // as identity columns are written back to the entity during the save.
            var ret = new ExpandoObject();
            var entry = _context.Entry(entity);
            foreach (var primary in _primaryKey) {
                ret.TryAdd(primary.Name, entry.CurrentValues[primary]);
            }
            // Answers 201 with a location pointing at the "Get" plus EntityName action for the new
            // key.
            return CreatedAtAction("Get" + EntityName, ret, entity);
        }
        #endregion
        #region delete
        /// <summary>handles delete requests for single entities</summary>
        /// <param name="key">unique identifier of the entity</param>
        /// <returns>the deleted entity</returns>
        protected async Task<ActionResult<TEntity>> DeleteEntityAsync(object[] key, CancellationToken cancellationToken) {
            // The entity is loaded first so that a missing key gives 404; the removed entity is
            // then returned as the response body.
            TEntity entity = await _context.Set<TEntity>().FindAsync(key, cancellationToken);
            if (entity == null) { return NotFound(); }
            _context.Set<TEntity>().Remove(entity);
            await _context.SaveChangesAsync(cancellationToken);
            return entity;
        }
        #endregion
        #region helper
        /// <summary>
        /// Called only by PutEntityAsync, after a concurrency failure, to tell a deleted row apart
        /// from a conflicting update.
        /// </summary>
        private async Task<bool> EntityExistsAsync(object[] key, CancellationToken cancellationToken) {
            return (await _context.Set<TEntity>().FindAsync(key, cancellationToken)) != null;
        }
        #endregion
    }
}
