/*
 * Adapts the base change-notification service to Entity Framework queries: the caller hands over
 * an IQueryable instead of a connection string and SQL text, and the base class does the
 * monitoring with the same logger and connection factory it got here.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Logging;

using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Extensions;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Implementation
{
    /// <inheritdoc cref="IQueryChangeNotification" />
    public class QueryChangeNotificationEF : QueryChangeNotification, IQueryChangeNotificationEF
    {
        /// <summary>
        /// Constructs QueryChangeNotificationEF
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="connectionFactory">Connection Factory</param>
        public QueryChangeNotificationEF(ILogger<QueryChangeNotification> logger, IQueryChangeConnectionFactory connectionFactory) :
            base(logger,connectionFactory)
        {
        }
            
        /// <inheritdoc />
        public Task StartAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class
        {
            // Both base arguments come from the query itself, so a query built on any context
            // yields that context's connection string and the SQL for element type T.
            return base.StartAsync(query.GetConnectionString(), query.GetSql<T>(), cancellationToken);
        }
    }
}
