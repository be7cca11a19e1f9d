/*
 * Fetches one entity by primary key, using a request entity that carries the key values. The key
 * definition is resolved from the model once per handler instance.
 */
using Microsoft.EntityFrameworkCore;
using Platform.MessageBus.CodeGen;
using Platform.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
namespace Platform.MessageBus.Rest;
[Scoped]
public class MessageBusRestDbContextSet_GetOne<TContext, TEntity> : MessageBusSubjectHandler where TContext : DbContext where TEntity : class
{
    private readonly TContext DataContext;
    private readonly Microsoft.EntityFrameworkCore.Metadata.IKey KeyDefinition;
    public MessageBusRestDbContextSet_GetOne(TContext context)
    {
        DataContext = context;
        KeyDefinition = context.Model.FindEntityType(typeof(TEntity)).FindPrimaryKey();
    }
    public async Task<TEntity> ExecuteAsync(TEntity request, CancellationToken cancellationToken)
    {
        // Key values are read from each key property's backing field in key order, matching what
        // FindAsync expects for composite keys; FindAsync checks tracked entities before querying
        // and returns null when nothing matches.
        var keyValues = KeyDefinition.Properties.Select(k => k.FieldInfo.GetValue(request)).ToArray();
        return await DataContext.FindAsync<TEntity>(keyValues);
    }
}
