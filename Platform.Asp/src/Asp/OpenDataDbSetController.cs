/*
 * Exposes one Entity Framework table as OData endpoints through protected Default* helpers that
 * only derived controllers can call. Reads go through an untracked query filtered by
 * GetKeyExpression, while updates and deletes load the row with FindAsync so that changes are
 * tracked. Key values arrive as an object array in primary-key order. Failures are mapped by
 * ProcessException to OData error responses. Updates save through SaveChangesAsync, which turns a
 * concurrency conflict on a row that no longer exists into a 404.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData;
using Platform.DynamicLinq;

using Platform.Http;
using System.Linq.Expressions;

namespace Platform.Asp;

/// <summary>
/// Generic OData controller over one table; the entity must have a primary key, since Key
/// dereferences it without a check.
/// </summary>
public class OpenDataDbSetController<TContext, TEntity>
    : ODataController
    where TContext : DbContext
    where TEntity : class
{
    /// <summary>
    /// Resolved from the request's service provider on every access rather than stored, so the
    /// controller needs no constructor injection.
    /// </summary>
    protected TContext DataContext => HttpContext.RequestServices.GetRequiredService<TContext>();
    /// <summary>
    /// Gives the primary-key properties in key order. Every keyValues array passed to the helpers
    /// must follow this same order.
    /// </summary>
    protected IProperty[] Key => DataContext.Model.FindEntityType(typeof(TEntity))!.FindPrimaryKey()!.Properties.ToArray();

    public OpenDataDbSetController()
    {
    }

    protected virtual string Name => typeof(TEntity).Name;

    protected virtual DbSet<TEntity> DataSet => DataContext.Set<TEntity>();

    /// <summary>
    /// Reads are not tracked, so entities returned by the GET helpers cannot be saved back. Updates
    /// and deletes use FindAsync on DataSet instead.
    /// </summary>
    protected virtual IQueryable<TEntity> DataQuery => DataSet.AsNoTracking().AsQueryable();

    /// <summary>
    /// Builds one equality lambda per key property and joins them with AndAll. For a key (OrderId,
    /// LineNo) and keyValues [7, 2], the result is e.OrderId == 7 combined with e.LineNo == 2. Each
    /// constant takes its runtime type, so a long value given for an int property makes
    /// Expression.Equal throw.
    /// </summary>
    protected virtual Expression<System.Func<TEntity, bool>>? GetKeyExpression(object[] keyValues) => Key.Select((key, index) =>
    {
        var e = Expression.Parameter(typeof(TEntity), "e");
        var left = Expression.Property(e, key.PropertyInfo!);
        var right = Expression.Constant(keyValues[index]);
        return Expression.Lambda<System.Func<TEntity, bool>>(Expression.Equal(left, right), e);
    }).AndAll();

    protected Task<IActionResult> DefaultGetAsync(CancellationToken cancellationToken) => Task.FromResult((IActionResult)Ok(DataQuery));

    /// <summary>
    /// Wraps the filtered query in a SingleResult. It returns a single entity or none instead of a
    /// collection, and is still a query rather than a loaded entity.
    /// </summary>
    protected Task<IActionResult> DefaultGetAsync(object[] keyValues, CancellationToken cancellationToken) => Task.FromResult((IActionResult)Ok(SingleResult.Create(DataQuery.Where(GetKeyExpression(keyValues)!))));

    protected virtual async Task<IActionResult> DefaultPostAsync(TEntity entity, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid) return BadRequest(ModelState);
        try
        {
            DataSet.Add(entity);
            await DataContext.SaveChangesAsync(cancellationToken);
            // After SaveChangesAsync, the entity holds any values the store generated, such as
            // identity keys, so the Created response includes them.
            return Created(entity);
        }
        catch (Exception exception)
        {
            return ProcessException(exception);
        }
    }

    protected Task<IActionResult> DefaultPutAsync(object[] keyValues, Delta<TEntity> entity, CancellationToken cancellationToken) => DefaultUpdateAsync(keyValues, entity, false, cancellationToken);

    protected Task<IActionResult> DefaultPatchAsync(object[] keyValues, Delta<TEntity> entity, CancellationToken cancellationToken) => DefaultUpdateAsync(keyValues, entity, true, cancellationToken);

    protected virtual async Task<IActionResult> DefaultUpdateAsync(object[] keyValues, Delta<TEntity> entity, bool isPatch, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        try
        {
            // FindAsync returns an already tracked instance if there is one and otherwise queries
            // the database. Either way the result is tracked, so the Delta changes below are
            // detected on save.
            if (await DataSet.FindAsync(keyValues, cancellationToken) is not { } documentFromDatabase)
            {
                return NotFound($"{Name} not found with key {string.Join(", ", keyValues.Select(k => $"{k}"))}");
            }

            if (isPatch)
            {
                entity.Patch(documentFromDatabase);
            }
            else
            {
                // Put applies the request to the whole entity, while Patch changes only the
                // properties present in the request.
                entity.Put(documentFromDatabase);
            }
            return await SaveChangesAsync(documentFromDatabase, cancellationToken);
        }
        catch (Exception exception)
        {
            return ProcessException(exception);
        }
    }

    protected virtual async Task<IActionResult> DefaultDeleteAsync(object[] keyValues, CancellationToken cancellationToken)
    {
        try
        {
            if (await DataSet.FindAsync(keyValues, cancellationToken) is not { } entity)
            {
                return NotFound($"{Name} not found with key {string.Join(", ", keyValues.Select(k => $"{k}"))}");
            }
            DataSet.Remove(entity);
            await DataContext.SaveChangesAsync(cancellationToken);
            return NoContent();
        }
        catch (Exception exception)
        {
            return ProcessException(exception);
        }
    }

    protected ODataError CreateODataError(HttpStatusCode code, string message) => new ODataError() { ErrorCode = code.ToNumberedString(), Message = message };

    /// <summary>
    /// The more specific argument exceptions must come before ArgumentException or they would be
    /// unreachable. A DbUpdateConcurrencyException rethrown by SaveChangesAsync matches
    /// DbUpdateException and becomes a 400. An HttpRequestException becomes a 502 whose detail
    /// carries the upstream status code, if any.
    /// </summary>
    protected virtual IActionResult ProcessException(Exception exception) => exception switch
    {
        ArgumentNullException e => BadRequest(CreateODataError(HttpStatusCode.BadRequest, e.Message)),
        ArgumentOutOfRangeException e => BadRequest(CreateODataError(HttpStatusCode.BadRequest, e.Message)),
        ArgumentException e => BadRequest(CreateODataError(HttpStatusCode.BadRequest, e.Message)),
        KeyNotFoundException e => NotFound(CreateODataError(HttpStatusCode.NotFound, e.Message)),
        DbUpdateException e => BadRequest(CreateODataError(HttpStatusCode.BadRequest, e.Message)),
        HttpRequestException e => StatusCode(HttpStatusCode.BadGateway.ToInt(), new ODataError() { ErrorCode = HttpStatusCode.BadGateway.ToNumberedString(), Message = "Request to careserver failed", Details = new[] { new Microsoft.OData.ODataErrorDetail() { ErrorCode = e.StatusCode?.ToNumberedString(), Message = e.Message } } }),
        _ => StatusCode(HttpStatusCode.InternalServerError.ToInt(), CreateODataError(HttpStatusCode.InternalServerError, exception.Message)),
    };

    /// <summary>
    /// Reads the tracked current values of the key properties in Key order, giving an array in the
    /// same shape AreKeysEqual compares.
    /// </summary>
    protected virtual object[] GetKeyValues(EntityEntry<TEntity> entity)
    {
        var list = new List<object>();
        foreach (var key in Key)
        {
            list.Add(entity.CurrentValues[key]!);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns false if either side is null, even when both are. Elements are compared with
    /// object.Equals, so a boxed 5 (int) and 5L (long) are not equal.
    /// </summary>
    protected virtual bool AreKeysEqual(object[]? source, object[]? target)
    {
        if (source == null || target == null) return false;
        if (source.Length != target.Length) return false;
        for (var i = 0; i < source.Length; i++)
        {
            if (!Equals(source[i], target[i])) return false;
        }
        return true;
    }

    protected virtual async Task<IActionResult> SaveChangesAsync(TEntity entity, CancellationToken cancellationToken)
    {
        var entry = DataContext.Entry(entity);
        try
        {
            await DataContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // ReloadAsync detaches the entry when the row no longer exists in the database, so
            // Detached means it was deleted meanwhile. Any other conflict is rethrown to the
            // caller's catch block.
            await entry.ReloadAsync(cancellationToken);
            if (entry.State == EntityState.Detached) return NotFound();
            throw;
        }
        return new UpdatedODataResult<TEntity>(entity);
    }
}
