/*
 * Provides default OData create, read, update and delete handlers over one entity type keyed by a
 * Guid Id, plus helpers that invoke action delegates. Derived controllers supply Set; the handlers
 * query and change that set and commit through DataContext. Writes check ModelState first, and
 * update and delete load the entity by Id, answering 404 with the type name when it is absent. The
 * action helpers bind OData action parameters to a delegate by name and run it through
 * ExecuteAsync.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework;

namespace Platform.OpenData.Server;

public abstract class OpenDataControllerBase<TContext, TEntity> : ODataController where TContext : DbContext where TEntity : class, IEntityWithId {
	// Read from the request's services on first use: ASP.NET sets HttpContext after the constructor.
	// The logger is optional and stays null when no ILoggerFactory is registered; the data
	// context is required and throws if missing.
	protected ILogger Logger => field ??= HttpContext.RequestServices.GetService<ILoggerFactory>()?.CreateLogger(GetType());
	protected TContext DataContext => field ??= HttpContext.RequestServices.GetRequiredService<TContext>();

	/// <summary>
	/// Saves go through DataContext, so this set must belong to that same context or changes made
	/// to it are never persisted.
	/// </summary>
	protected abstract DbSet<TEntity> Set { get; }

	public OpenDataControllerBase() {
	}

	protected string EntityTypeName => typeof(TEntity).Name;

	/// <summary>
	/// Hands back the set as an IQueryable without enumerating it here.
	/// </summary>
	protected Task<IActionResult> DefaultGetAsync(CancellationToken cancellationToken) =>
		Task.FromResult<IActionResult>(Ok(Set.AsQueryable()));

	protected Task<IActionResult> DefaultGetAsync(Guid key, CancellationToken cancellationToken) =>
		Task.FromResult<IActionResult>(Ok(SingleResult.Create(Set.Where(p => p.Id == key))));

	protected async Task<IActionResult> DefaultPostAsync(TEntity entity, CancellationToken cancellationToken) {
		if (!ModelState.IsValid) {
			return BadRequest(ModelState);
		}
		Set.Add(entity);
		await DataContext.SaveChangesAsync(cancellationToken);
		// Returned after saving, so values the store generates on insert are already on the
		// entity.
		return Created(entity);
	}

	protected async Task<IActionResult> DefaultPutAsync(Guid key, Delta<TEntity> entity, CancellationToken cancellationToken) {
		if (!ModelState.IsValid) {
			return BadRequest(ModelState);
		}
		TEntity? updatedEntity = await Set.FirstOrDefaultAsync(p => p.Id == key, cancellationToken);
		if (updatedEntity == null) {
			return NotFound($"{EntityTypeName} not found with id = '{key}'");
		}
		// Put overwrites every property of the tracked entity, including those absent from the
		// request; tracking lets SaveChanges write the changes.
		entity.Put(updatedEntity);
		DataContext.SaveChanges();

		return Updated(updatedEntity);
	}

	protected async Task<IActionResult> DefaultPatchAsync(Guid key, Delta<TEntity> entity, CancellationToken cancellationToken) {
		// A null delta short-circuits with 200 before validation or any database work.
		if (entity == null) {
			return Ok();
		}
		if (!ModelState.IsValid) {
			return BadRequest(ModelState);
		}
		TEntity? updatedEntity = await Set.FirstOrDefaultAsync(p => p.Id == key, cancellationToken);
		if (updatedEntity == null) {
			return NotFound($"{EntityTypeName} not found with id = '{key}'");
		}
		entity.Patch(updatedEntity);
		DataContext.SaveChanges();

		return Updated(updatedEntity);
	}

	protected async Task<IActionResult> DefaultDeleteAsync(Guid key, CancellationToken cancellationToken) {
		// Loading first makes a missing key a 404 instead of a failed delete.
		TEntity? entity = await Set.FirstOrDefaultAsync(p => p.Id == key, cancellationToken);
		if (entity == null) {
			return NotFound($"{EntityTypeName} not found with id = '{key}'");
		}
		Set.Remove(entity);
		await DataContext.SaveChangesAsync(cancellationToken);
		return NoContent();
	}

	protected async Task<IActionResult> ExecuteActionAsync(ODataActionParameters parameters, Delegate method, CancellationToken cancellationToken) {
		// The token is always appended last, so the delegate must take exactly one
		// CancellationToken as its final parameter; for (string name, int count, CancellationToken
		// ct) the array is [parameters["name"], parameters["count"], token], and a missing name
		// makes the indexer throw.
		var arguments = method.Method.GetParameters()
			.Where(p => p.ParameterType != typeof(CancellationToken))
			.Select(p => parameters[p.Name])
			.Concat(new object[] { cancellationToken })
			.ToArray();

		return await this.ExecuteAsync(async () => {
			await (Task) method.Method.Invoke(method.Target, arguments);
		});
	}

	protected async Task<IActionResult> ExecuteActionAsync<TResult>(ODataActionParameters parameters, Delegate method, CancellationToken cancellationToken) {
		var arguments = method.Method.GetParameters()
			.Where(p => p.ParameterType != typeof(CancellationToken))
			.Select(p => parameters[p.Name])
			.Concat(new object[] { cancellationToken })
			.ToArray();

		return await this.ExecuteAsync<TResult>(async () => {
			// The cast requires the delegate to return exactly Task<TResult>.
			return await (Task<TResult>) method.Method.Invoke(method.Target, arguments);
		});
	}
}
