/*
 * Gives REST controllers shared CRUD actions that forward to an entity handler and turn its
 * results into HTTP responses. Key values arrive as an object array whose order matches the key
 * property names given to the constructor. CreateKeyEntity copies those values onto a blank entity
 * for get and delete. Put and post read the key back from the entity the handler returns to build
 * route values for the action named "Get" plus the entity name.
 */
namespace Platform.MessageBus.Asp
{
    using System.Dynamic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Platform.MessageBus.Rest;

    public abstract class MessageBusRestControllerBase<TRestMaster, TEntity> : ControllerBase
        where TRestMaster : IMessageBusRestMasterEntityHandler<TEntity>
        where TEntity : class, new()
    {
        protected readonly TRestMaster Master;
        protected readonly IMessageBusRestMasterEntityHandler<TEntity> EntityHandler;
        protected readonly PropertyInfo[] KeyProperties;

        protected MessageBusRestControllerBase(TRestMaster master, string[] key)
        {
            this.Master = master;
            this.EntityHandler = this.Master;
            // The order of the names fixes the order of key values that every action expects.
            this.KeyProperties = key.Select(k => typeof(TEntity).GetProperty(k)).ToArray();
        }

        protected virtual string EntityName => typeof(TEntity).Name;

        protected virtual TEntity CreateKeyEntity(object[] key)
        {
            TEntity entity = new TEntity();
            for (int i = 0; i < this.KeyProperties.Length; i++)
            {
                // Assumes key has at least as many items as there are key properties; only key
                // fields are set, and the others keep their defaults.
                this.KeyProperties[i].SetValue(entity, key[i]);
            }
            return entity;
        }

        protected async Task<ActionResult<MessageBusEntityQueryResults<TEntity>>> GetEntitiesAsync(MessageBusEntityQuerySelection selection, CancellationToken cancellationToken)
        {
            var result = await this.EntityHandler.GetAsync(selection, cancellationToken);
            return result;
        }

        protected async Task<ActionResult<TEntity>> GetEntityAsync(object[] key, CancellationToken cancellationToken)
        {
            var result = await this.EntityHandler.GetOneAsync(this.CreateKeyEntity(key), cancellationToken);
            if (result == null)
            {
                return this.NotFound();
            }
            return result;
        }

        protected async Task<IActionResult> PutEntityAsync(object[] key, TEntity entity, CancellationToken cancellationToken)
        {
            for (int i = 0; i < this.KeyProperties.Length; i++)
            {
                // Answers 400 when any route key differs from the body's key, e.g. route key 5
                // with body Id 6. Equals is called on the boxed route value, so the types must
                // match as well: a boxed int 5 does not equal a boxed long 5.
                if (!key[i].Equals(this.KeyProperties[i].GetValue(entity)))
                {
                    return this.BadRequest();
                }
            }
            var result = await this.EntityHandler.UpdateAsync(entity, cancellationToken);
            ExpandoObject urlParameters = new ExpandoObject();
            foreach (var p in this.KeyProperties)
            {
                // Route values come from the handler's result, not from the request, so keys
                // assigned during the update or create reach the generated URL.
                urlParameters.TryAdd(p.Name, p.GetValue(result));
            }
            return this.AcceptedAtAction("Get" + this.EntityName, urlParameters, result);
        }

        protected async Task<ActionResult<TEntity>> PostEntityAsync(TEntity entity, CancellationToken cancellationToken)
        {
            var result = await this.EntityHandler.CreateAsync(entity, cancellationToken);
            ExpandoObject urlParameters = new ExpandoObject();
            foreach (var p in this.KeyProperties)
            {
                urlParameters.TryAdd(p.Name, p.GetValue(result));
            }
            return this.CreatedAtAction("Get" + this.EntityName, urlParameters, result);
        }

        protected async Task<ActionResult<TEntity>> DeleteEntityAsync(object[] key, CancellationToken cancellationToken)
        {
            TEntity entity = this.CreateKeyEntity(key);
            await this.EntityHandler.DeleteAsync(entity, cancellationToken);
            // Returns the key-only entity built from the route, not the deleted record.
            return entity;
        }
    }
}
