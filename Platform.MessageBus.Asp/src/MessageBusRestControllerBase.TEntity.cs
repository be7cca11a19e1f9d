using Microsoft.AspNetCore.Mvc;
using Platform.Extensions;
using Platform.MessageBus.Data;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Asp
{
	/// <summary>
	/// A rest controller that takes a Data bus and exposes access to its methods with the restful API conventions
	/// where non-atomic types are singular and atomic types are plural.
	/// </summary>
	/// <remarks>
	/// This takes care of everything needed to read and write entities, but
	/// doesn't handle creating the underlying bus client or creating the controller itself, nor any of the RESTful interop.
	/// This is intended to be subclassed with methods calling the base method and then the subclass implements the view result.</remarks>
	public abstract class MessageBusRestControllerBase<TEntity> : ControllerBase
		where TEntity : class, new()
	{
		/// <summary>
		/// An abstract client to interact with the message bus
		/// </summary>
		protected readonly IMessageBusDataClient<TEntity> Client;

		/// <summary>
		/// The ordered properties that form the key of the entity
		/// </summary>
		protected readonly PropertyInfo[] KeyProperties;

		/// <summary>
		/// Creates a rest controller with the given properties that form the key an abstract client
		/// for the base class.
		/// </summary>
		/// <param name="client">The abstract client to interact with the bus</param>
		/// <param name="key">The ordered list of key properties in the entity that are used in the RESTful controller actions</param>
		protected MessageBusRestControllerBase(IMessageBusDataClient<TEntity> client, string[] key)
		{
			Client = client;
			// GetProperty returns null for a name that TEntity lacks, so a misspelled key name
			// only fails later when the key is read or set. The order of the names sets the order
			// that route values must follow.
			KeyProperties = key.Select(k => typeof(TEntity).GetProperty(k)).ToArray();
		}

		/// <summary>
		/// Gets the catch-all, generic name of the type of entity we are working with.
		/// This is used for dynamically generated links in responses to REST calls. In the default case
		/// it takes the short name of the entity type. Views directly depending on this should consider overriding
		/// this to be a static name.
		/// </summary>
		protected virtual string EntityName
		{
			get { return typeof(TEntity).Name; }
		}

		/// <summary>
		/// Creates an entity that contains only the key properties and can be used to look up the entity in the bus.
		/// This can be overridden by subclasses with more complex keys.
		/// </summary>
		/// <param name="key">The ordered values to set on the key properties of the entity</param>
		/// <returns>A TEntity object with its key properties set from the route</returns>
		protected virtual TEntity CreateKeyEntity(object[] key)
		{
			// Every other property keeps its default from the parameterless constructor, so the
			// bus must look entities up by key alone.
			TEntity result = new TEntity();
			for (int k = 0; k < KeyProperties.Length; k++)
			{
				// SetValue throws if a value cannot be assigned to the property's type, so callers
				// must convert route values first. Extra values beyond KeyProperties.Length are
				// ignored.
				KeyProperties[k].SetValue(result, key[k]);
			}
			return result;
		}

		/// <summary>
		/// Gets a collection of entities from the bus.
		/// </summary>
		/// <param name="selection">The selection criteria for the bus to limit or order the entities.</param>
		/// <param name="timeout">A string or timespan that defines the timeout associated with the call</param>
		/// <param name="cancellationToken">A token that's used to indicate early cancellation</param>
		/// <returns>The selected objects of type TEntity if successful or an error message</returns>
		protected async Task<ActionResult<MessageBusRestResults<TEntity>>> GetEntitiesAsync(MessageBusRestSelection selection, string timeout, CancellationToken cancellationToken)
		{
			// The timeout string is converted once per call. A string that cannot be converted
			// fails before the bus is contacted.
			return await Client.GetAsync(selection, timeout.ToTimeSpan(), cancellationToken);
		}

		/// <summary>
		/// Gets a singular entity from the bus or null if it doesn't exist.
		/// </summary>
		/// <param name="key">The key of the entity to retrieve</param>
		/// <param name="timeout">A string or timespan that defines the timeout associated with the call</param>
		/// <param name="cancellationToken">A token that's used to indicate early cancellation</param>
		/// <returns>The selected object of type TEntity if successful, null if it no longer exists or an error message</returns>
		protected async Task<ActionResult<TEntity>> GetEntityAsync(object[] key, string timeout, CancellationToken cancellationToken)
		{
			TEntity result = await Client.GetOneAsync(CreateKeyEntity(key), timeout.ToTimeSpan(), cancellationToken);
			// A null from the bus is the only not-found signal here; errors and timeouts surface
			// as exceptions from the client.
			if (result == null)
			{
				return NotFound();
			}
			return result;
		}

		/// <summary>
		/// Puts an updated entity to the bus and returns the updated version.
		/// </summary>
		/// <param name="key">The route values that define the key of the entity to update</param>
		/// <param name="entity">The delta for the entity (or an entity with its full state changed)</param>
		/// <param name="timeout">A string or timespan that defines the timeout associated with the call</param>
		/// <param name="cancellationToken">A token that's used to indicate early cancellation</param>
		protected async Task<IActionResult> PutEntityAsync(object[] key, TEntity entity, string timeout, CancellationToken cancellationToken)
		{
			// The key array must hold at least as many values as there are key properties, in the
			// same order, or indexing throws.
			for (int k = 0; k < KeyProperties.Length; k++)
			{
				// Each route value must equal the matching key property on the body, compared with
				// the route value's Equals. A route value of a different type than the property,
				// such as a string against an int, never matches and gives a bad request. A null
				// route value throws instead.
				if (!key[k].Equals(KeyProperties[k].GetValue(entity)))
				{
					return BadRequest();
				}
			}
			TEntity result = await Client.UpdateAsync(entity, timeout.ToTimeSpan(), cancellationToken);
			// ExpandoObject is used so that one key property name becomes one route value however
			// many key properties there are. TryAdd keeps the first value if a key name is listed
			// twice.
			IDictionary<string, object> rv = new ExpandoObject();
			foreach (PropertyInfo key_prop in KeyProperties)
			{
				rv.TryAdd(key_prop.Name, key_prop.GetValue(result));
			}
			// The route values come from the stored result's key, not the request body, so the
			// Location header points to the entity as the bus saved it. The action name is "Get"
			// plus EntityName, so a subclass must expose an action with exactly that name or link
			// generation fails.
			return AcceptedAtAction("Get" + EntityName, rv, result);
		}

		/// <summary>
		/// Posts a new entity to the bus to add a new entity to the repository.
		/// </summary>
		/// <param name="entity">New entity to create in the repository</param>
		/// <param name="timeout">A string or timespan that defines the timeout associated with the call</param>
		/// <param name="cancellationToken">A token that's used to indicate early cancellation</param>
		/// <returns>The created entity</returns>
		protected async Task<ActionResult<TEntity>> PostEntityAsync(TEntity entity, string timeout, CancellationToken cancellationToken)
		{
			TEntity result = await Client.CreateAsync(entity, timeout.ToTimeSpan(), cancellationToken);
			IDictionary<string, object> rv = new ExpandoObject();
			foreach (PropertyInfo key_prop in KeyProperties)
			{
				rv.TryAdd(key_prop.Name, key_prop.GetValue(result));
			}
			// Route values are taken from the created result, which can carry keys the bus
			// assigned, while the response body is the entity as posted.
			return CreatedAtAction("Get" + EntityName, rv, entity);
		}

		/// <summary>
		/// Deletes the specified entity from the repository and returns the entity with a key set
		/// </summary>
		/// <param name="key">The ordered values that define the composite key of the entity in the same order as the route parameters</param>
		/// <param name="timeout">A string or timespan that defines the timeout associated with the call</param>
		/// <param name="cancellationToken">A token that's used to indicate early cancellation</param>
		/// <returns>The entity with its key values presumably set, or a failure message.</returns>
        protected async Task<ActionResult<TEntity>> DeleteEntityAsync(object[] key, string timeout, CancellationToken cancellationToken)
        {
			TEntity entity = CreateKeyEntity(key);
			await Client.DeleteAsync(entity, timeout.ToTimeSpan(), cancellationToken);
			// The returned entity holds only the key values set by CreateKeyEntity, not the
			// deleted record's state.
			return entity;
		}
    }
}
