/*
 * Keeps one IQueryChangeConnection per connection string plus queue, created from the service
 * provider on first use, and forwards start and stop requests to it. Entries are never removed, so
 * a connection stays in the map after its last notification stops and is reused if the same pair
 * starts again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

#pragma warning disable IDE0060, CA1822

namespace Platform.Sql.ChangeMonitor
  {
  public class QueryChangeConnectionFactory : IQueryChangeConnectionFactory
    {
    private readonly Dictionary<string, IQueryChangeConnection> Connections = new Dictionary<string, IQueryChangeConnection>();
    private IServiceProvider ServiceProvider;

    public QueryChangeConnectionFactory(IServiceProvider provider)
      {
      this.ServiceProvider = provider;
      }

    /// <summary>
    /// The key is computed again at stop time, so a notification's connection string and queue must
    /// not change between start and stop, or StopListeningAsync throws.
    /// </summary>
    private string GetKeyFromNotification(IQueryChangeNotification notification)
      {
      return notification.ConnectionString + notification.NotificationQueue;
      }

    public async Task StartListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
      {
      IQueryChangeConnection connection;
      string key = this.GetKeyFromNotification(notification);
      lock (this.Connections)
        {
        if (!this.Connections.TryGetValue(key, out connection))
          {
          this.Connections[key] = (connection = this.ServiceProvider.GetService<IQueryChangeConnection>());
          }
        }
      await connection.AddNotificationAsync(notification, cancellationToken);
      }

    public async Task StopListeningAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
      {
      IQueryChangeConnection connection;
      string key = this.GetKeyFromNotification(notification);
      lock (this.Connections)
        {
        if (!this.Connections.TryGetValue(key, out connection))
          {
          throw new Exception("Notification connection not found");
          }
        }
      await connection.RemoveNotificationAsync(notification, cancellationToken);
      }
    }
  }
