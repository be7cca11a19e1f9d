/*
 * Extends the general query change notification contract with a generic start method taking an
 * Entity Framework IQueryable.
 */
using Platform.Sql.ChangeMonitor;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract;

public interface IQueryChangeNotificationEF: IQueryChangeNotification {
    Task StartAsync<T>(IQueryable<T> query, CancellationToken cancellationToken) where T : class;
}
