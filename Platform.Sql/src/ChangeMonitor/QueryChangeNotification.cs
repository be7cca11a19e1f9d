/*
 * Registers a SQL query for Service Broker query notifications and delivers change batches to user
 * callbacks. StartAsync stores the query and connection string and hands the object to the
 * connection factory. The connection then routes messages back by NotificationId, calling
 * RequestNotificationAsync to re-register and RaiseNotificationAsync to deliver. The broker
 * service, queue and timeout have defaults; set any of them before StartAsync, since the factory
 * keys on the queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

using Platform.Logging;
using Platform.Sql.ChangeMonitor.Models;
using Platform.Tasks;

namespace Platform.Sql.ChangeMonitor
  {
  /// <summary>
  /// Notification class to monitor a Tsql Query for updates on it's result
  /// set. Notification is done via the Service Broker Query Subscription API.
  /// </summary>
  public class QueryChangeNotification : IQueryChangeNotification
    {
    public QueryChangeNotification(ILogger<QueryChangeNotification> logger, IQueryChangeConnectionFactory connectionFactory)
      {
      this.ConnectionFactory = connectionFactory;
      this.NotificationId = Guid.NewGuid().ToString();
      this.NotificationBroker = "ChangeNotifications";
      this.NotificationQueue = "ChangeMessages";
      // The registration timeout is passed to the server in whole seconds: 120 days gives
      // 10368000.
      this.Timeout = TimeSpan.FromDays(120);
      this.Logger = logger;
      }

    private readonly IQueryChangeConnectionFactory ConnectionFactory;
    /// <summary>
    /// Serializes registration requests, which can arrive from AddNotificationAsync and from the
    /// connection's worker at the same time.
    /// </summary>
    private readonly AsyncMonitor Monitor = new AsyncMonitor();
    private readonly ILogger Logger;

    public bool HasLastRquestFailed { get; set; } = false;

    public string NotificationId { get; private set; }

    public string ConnectionString { get; private set; }

    public string Sql { get; private set; }

    public string NotificationBroker { get; set; }

    public string NotificationQueue { get; set; }

    public TimeSpan Timeout { get; set; }

    public Func<List<QueryChangeMessage>, CancellationToken, Task> CallbackAsync { get; set; }

    public Action<List<QueryChangeMessage>> Callback { get; set; }

    public async Task StartAsync(string connectionString, string sql, CancellationToken cancellationToken)
      {
      this.Sql = sql;
      this.ConnectionString = connectionString;
      await this.ConnectionFactory.StartListeningAsync(this, cancellationToken);
      }

    public async Task StopAsync(CancellationToken cancellationToken)
      {
      await this.ConnectionFactory.StopListeningAsync(this, cancellationToken);
      }

    /// <summary>
    /// Unless forced, it acts only when the previous request failed. Each attempt takes a new
    /// NotificationId, so messages from the earlier registration no longer match. It then runs the
    /// query on its own connection with a SqlNotificationRequest carrying the id, the broker
    /// service and the timeout. Errors are returned rather than thrown, after the request is marked
    /// failed; when the token is cancelled, an OperationCanceledException is thrown instead.
    /// </summary>
    public async Task<Exception> RequestNotificationAsync(bool force, CancellationToken cancellationToken)
      {
      try
        {
        using (await this.Monitor.LockAsync(cancellationToken))
          {
          if (!force && !this.HasLastRquestFailed)
            {
            return null;
            }
          this.NotificationId = Guid.NewGuid().ToString();
          this.Logger?.LogDebug(new EventId(1, nameof(this.RequestNotificationAsync)), "SqlNotification Request Registration {0}:{1} = {2}", this.NotificationQueue, this.NotificationId, this.Sql.ReplaceNewLines(" "));
          this.HasLastRquestFailed = false;
          using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
            if (connection.State != ConnectionState.Open)
              {
              await connection.OpenAsync(cancellationToken);
              }
            using (SqlCommand command = new SqlCommand(this.Sql, connection))
              {
              command.Notification = new SqlNotificationRequest(this.NotificationId, "Service=" + this.NotificationBroker, (int)this.Timeout.TotalSeconds);
              await command.ExecuteNonQueryAsync(cancellationToken);
              return null;
              }
            }
          }
        }
      catch (Exception exception)
        {
        cancellationToken.ThrowIfCancellationRequested();
        this.HasLastRquestFailed = true;
        this.Logger.Warning(exception, $"SqlNotification Request Registration Failure (retry pending) {this.NotificationQueue}:{this.NotificationId} = {this.Sql.ReplaceNewLines(" ")}");
        return exception;
        }
      }

    /// <summary>
    /// The async callback is awaited first and the sync one runs after it. Both receive the same
    /// list, and either may be unset.
    /// </summary>
    public async Task RaiseNotificationAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken)
      {
      if (this.CallbackAsync != null)
        {
        await this.CallbackAsync.Invoke(messages, cancellationToken);
        }
      this.Callback?.Invoke(messages);
      }
    }
  }
