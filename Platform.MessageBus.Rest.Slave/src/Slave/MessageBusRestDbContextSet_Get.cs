/*
 * Runs a filtered, ordered and paged query over one entity set, with the filter and ordering
 * supplied as Dynamic LINQ strings. Along with the entities it returns two counts, so the caller
 * can page through the results.
 */
using System.Linq.Dynamic.Core;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Platform.Signals;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.DynamicLinq;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;

namespace Platform.MessageBus.Rest.Slave
{
    [Scoped]
    public class MessageBusRestDbContextSet_Get<TContext, TEntity>
        : MessageBusSubjectHandler
        where TContext : DbContext
        where TEntity : class
    {
        private readonly TContext DataContext;

        public MessageBusRestDbContextSet_Get(TContext context)
        {
            DataContext = context;
        }

        public async Task<MessageBusEntityQueryResults<TEntity>> ExecuteAsync(MessageBusEntityQuerySelection request, CancellationToken cancellationToken)
        {
            var queryable = DataContext.Set<TEntity>().AsQueryable();
            var results = new MessageBusEntityQueryResults<TEntity>();

            // TotalCount is taken before any filter, so it counts the whole set.
            results.TotalCount = await queryable.CountAsync();

            if (!string.IsNullOrEmpty(request?.Where))
            {
                // The Where string is parsed at runtime by System.Linq.Dynamic.Core. If the
                // request is null, no filter is applied and both counts are equal.
                queryable = queryable.Where(request.Where);
            }

            // FilterCount comes after Where but before Skip and Take. For example, 100 rows, a
            // filter leaving 40, Skip 20 and Take 10 give TotalCount 100, FilterCount 40 and 10
            // entities.
            results.FilterCount = await queryable.CountAsync();

            // Order entries such as ["Name", "Id desc"] are joined into "Name, Id desc".
            if (request?.Order !=null)
            {
                // One ordering of all the keys: a later OrderBy would replace the earlier ones.
                queryable = queryable.OrderBy(string.Join(", ", request.Order));
            }

            if (request?.Include != null)
            {
                foreach (var include in request.Include)
                {
                    // Each entry is a navigation path string that is loaded along with the
                    // entities.
                    queryable = queryable.Include(include);
                }
            }

            // Skip is applied before Take, so Take counts from the first row after the skipped
            // ones.
            if (request?.Skip != null)
            {
                queryable = queryable.Skip(request.Skip.Value);
            }

            if (request?.Take != null)
            {
                queryable = queryable.Take(request.Take.Value);
            }

            results.Entities = await queryable.ToArrayAsync(cancellationToken);

            return results;
        }
    }
}
