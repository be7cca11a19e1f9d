using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

using Platform.Sql.ChangeMonitor.Models;

namespace Platform.Sql.ChangeMonitor
  {
  /// <summary>
  /// A query with its subscription settings and the callbacks that receive its changes.
  /// </summary>
  public interface IQueryChangeNotification
    {
    /// <summary>
    /// This changes every time registration runs, so read it again instead of keeping a copy.
    /// </summary>
    string NotificationId { get;}     /// GUID Generated for each request
    string ConnectionString { get; }  /// Database connection string
    string Sql { get; }               /// SQL select statement wrapped call to 'Service' broker interfrace. No notification will taken place without the other end of the 'Service'
    string NotificationBroker { get; set; }
    string NotificationQueue { get; set; }
    /// <summary>
    /// Server-side lifetime of one subscription, sent as whole seconds.
    /// </summary>
    TimeSpan Timeout { get; set; }
    bool HasLastRquestFailed { get;}  /// Indicate that notification registration failed, and is pending on the next watchdog timeout

    /// <summary>
    /// Asynchronous callback.
    /// </summary>
    Func<List<QueryChangeMessage>, CancellationToken, Task> CallbackAsync { get; set; }

    /// <summary>
    /// Synchronous callback.
    /// </summary>
    public Action<List<QueryChangeMessage>> Callback { get; set; }

    Task StartAsync(string connectionString, string sql, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Registers when force is true or the last attempt failed; returns the failure instead of
    /// throwing.
    /// </summary>
    Task<Exception> RequestNotificationAsync(bool force, CancellationToken cancellationToken);
    Task RaiseNotificationAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken);
    }
  }
