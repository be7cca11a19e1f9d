/*
 * Runs a paged, filtered, ordered query over one entity set and reports counts alongside the rows.
 * A null request is allowed: every option is null-checked, so all entities are returned.
 */
using Microsoft.EntityFrameworkCore;
using Platform.Linq;
using Platform.MessageBus.CodeGen;
using Platform.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Collections.Concurrent;
namespace Platform.MessageBus.Rest;
[Scoped]
public class MessageBusRestDbContextSet_Get<TContext,TEntity> : MessageBusSubjectHandler where TContext : DbContext where TEntity:class
{
    private readonly TContext DataContext;
    public MessageBusRestDbContextSet_Get(TContext context)
    {
        DataContext = context;
    }
    public async Task<MessageBusEntityQueryResults<TEntity>> ExecuteAsync(MessageBusEntityQuerySelection request, CancellationToken cancellationToken)
    {
        var query = DataContext.Set<TEntity>().AsQueryable();
        var result = new MessageBusEntityQueryResults<TEntity>();
        // TotalCount is taken before filtering and FilterCount after it but before paging, so a
        // client can page through FilterCount rows out of TotalCount.
        result.TotalCount = await query.CountAsync();
        if (!string.IsNullOrEmpty(request?.Where)) query = query.Where(request.Where);
        result.FilterCount = await query.CountAsync();
        // Order clauses are joined into one dynamic ordering string, e.g. ["Name", "Id desc"]
        // becomes "Name, Id desc".
        if (request?.Order != null && request.Order.Any()) query = query.OrderBy(string.Join(", ", request.Order));
        if (request?.Include != null) foreach (var i in request.Include) query = query.Include(i);
        // Skip is applied before Take, so Skip 20 with Take 10 returns rows 21 to 30 of the
        // ordered result.
        if (request?.Skip != null) query = query.Skip(request.Skip.Value);
        if (request?.Take != null) query = query.Take(request.Take.Value);
        result.Entities = await query.ToArrayAsync(cancellationToken);
        return result;
    }
}
