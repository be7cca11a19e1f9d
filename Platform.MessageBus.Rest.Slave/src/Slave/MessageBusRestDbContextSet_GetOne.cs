/*
 * Finds one entity by primary key, reading the key values from an entity instance sent as the
 * request.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Platform.Signals;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.DynamicLinq;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;

namespace Platform.MessageBus.Rest.Slave
{
    [Scoped]
    public class MessageBusRestDbContextSet_GetOne<TContext, TEntity>
        : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        private readonly TContext DataContext;
        private readonly IKey KeyDefinition;

        public MessageBusRestDbContextSet_GetOne(TContext context)
        {
            DataContext = context;
            // The primary key metadata is looked up once, when the handler is constructed, and
            // reused by ExecuteAsync.
            KeyDefinition = context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey();
        }

        public async Task<TEntity> ExecuteAsync(TEntity request, CancellationToken cancellationToken)
        {
            // Key values are read through each key property's backing field, in the key's property
            // order, which is the order FindAsync expects.
            var keyArguments = KeyDefinition.Properties.Select(k => k.FieldInfo.GetValue(request)).ToArray();

            // FindAsync returns an already tracked instance if there is one, otherwise it queries
            // the database; it returns null when no row matches.
            return await DataContext.FindAsync<TEntity>(keyArguments);
        }
    }
}
