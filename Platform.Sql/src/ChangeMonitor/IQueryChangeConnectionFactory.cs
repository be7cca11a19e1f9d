/*
 * Contract for placing notifications on shared connections: starting adds a notification to its
 * connection, and stopping removes it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql.ChangeMonitor
  {
  public interface IQueryChangeConnectionFactory
    {
    Task StartListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);
    Task StopListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);
    }
  }
