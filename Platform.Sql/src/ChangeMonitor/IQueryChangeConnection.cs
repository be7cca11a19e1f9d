using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql.ChangeMonitor
  {
  /// <summary>
  /// Shared by every notification on one connection string and queue.
  /// </summary>
  public interface IQueryChangeConnection
    {
    /// <summary>
    /// Add a notification which bundles notifications together based on the
    /// database connection and the notification queue.
    /// </summary>
    Task AddNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);

    /// <summary>
    /// Remove a notification.
    /// </summary>
    Task RemoveNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken);
    }
  }
