/*
 * Generic OData controller base that maps create, read, update and delete requests for one entity
 * type onto an IMessageBusDataClient. Key properties are resolved once, by name, in the
 * constructor. Requests that carry key values build a blank entity, copy the keys onto it with
 * SetKey, and pass it to the client as a lookup or delete template. Results are wrapped in OData
 * result types, and a null from the client becomes NotFound.
 */
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Platform.MessageBus.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.OpenData.Implementation
{
    public class OpenDataCrudServiceController<TEntity> : ODataController where TEntity : class
    {
        protected readonly IMessageBusDataClient<TEntity> CrudService;
        protected readonly PropertyInfo[] Key;

        public OpenDataCrudServiceController(IMessageBusDataClient<TEntity> service, string[] key)
        {
            CrudService = service;
            // Order matters: the key values that SetKey expects and GetKey returns follow the
            // order of the names given here.
            Key = key.Select(k => typeof(TEntity).GetProperty(k)).ToArray();
        }

        protected virtual IQueryable<TEntity> OnGet(ODataQueryOptions<TEntity> query, CancellationToken cancellationToken)
        {
            return null;
        }

        protected virtual async Task<SingleResult<TEntity>> OnGet(Object[] keyValues, CancellationToken cancellationToken)
        {
            // TEntity needs a public parameterless constructor, and this instance only carries the
            // key values for the client's lookup.
            TEntity entity = Activator.CreateInstance<TEntity>();
            SetKey(entity, keyValues);

            List<TEntity> items = new List<TEntity>();
            entity = await CrudService.GetOneAsync(entity, cancellationToken);
            if (entity != null)
                items.Add(entity);

            // When nothing is found, the list stays empty, so a miss yields an empty SingleResult
            // rather than a null.
            return SingleResult.Create(items.AsQueryable());
        }

        protected virtual async Task<IActionResult> OnPostAsync(TEntity entity, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            entity = await CrudService.CreateAsync(entity, cancellationToken);
            // The response carries whatever entity the client returned from CreateAsync, not the
            // request body.
            return new CreatedODataResult<TEntity>(entity);
        }

        protected virtual async Task<IActionResult> OnPatchAsync(object[] keyValues, Delta<TEntity> delta, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            TEntity entity = Activator.CreateInstance<TEntity>();
            SetKey(entity, keyValues);
            // PATCH reads the stored entity first so that only the properties named in the delta
            // change and the rest keep their stored values.
            entity = await CrudService.GetOneAsync(entity, cancellationToken);
            if (entity == null)
            {
                return NotFound();
            }

            delta.Patch(entity);

            entity = await CrudService.UpdateAsync(entity, cancellationToken);
            // A null from UpdateAsync is also reported as NotFound.
            if (entity == null)
            {
                return NotFound();
            }

            return new UpdatedODataResult<TEntity>(entity);
        }

        protected virtual async Task<IActionResult> OnPutAsync(object[] keyValues, TEntity entity, CancellationToken cancellationToken)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The URL key must match the key inside the body, compared value by value; for
            // example, key [5] with a body Id of 6 gives 400.
            if (!AreKeysEqual(keyValues, GetKey(entity)))
            {
                return BadRequest();
            }

            // Unlike PATCH, there is no prior read, so the whole body goes to UpdateAsync.
            entity = await CrudService.UpdateAsync(entity, cancellationToken);

            if (entity == null)
            {
                return NotFound();
            }

            return new UpdatedODataResult<TEntity>(entity);
        }

        protected virtual async Task<IActionResult> OnDeleteAsync(Object[] keyValues, CancellationToken cancellationToken)
        {
            TEntity entity = Activator.CreateInstance<TEntity>();
            SetKey(entity, keyValues);

            await CrudService.DeleteAsync(entity, cancellationToken);

            // Returns 204 regardless of what DeleteAsync found, since no not-found check is made
            // here.
            return new NoContentResult();
        }

        protected virtual object[] GetKey(TEntity entity)
        {
            return Key.Select(k => k.GetValue(entity, null)).ToArray();
        }

        protected virtual void SetKey(TEntity entity, object[] key)
        {
            // Guards the loop below: a composite key of two properties needs exactly two values,
            // in constructor order.
            if (key.Length != Key.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(key), "Number of array elements should equal number of properties in key defenition");
            }

            for (int i = 0; i < Key.Length; i++)
            {
                Key[i].SetValue(entity, key[i]);
            }
        }

        /// <summary>
        /// Compares element by element with object.Equals, so boxed values of the same type and
        /// value match, such as int 5 and int 5. An int 5 and a long 5 do not match.
        /// </summary>
        protected virtual bool AreKeysEqual(object[] source, object[] target)
        {
            // quick check
            if (source == null || target == null)
            {
                return false;
            }

            // lengths don't match, not equal
            if (source.Length != target.Length)
            {
                return false;
            }

            // iterate and compare
            for (int i = 0; i < source.Length; i++)
            {
                if (!object.Equals(source[i], target[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
