/*
 * Runs one background loop per connection string and queue that receives Service Broker messages
 * with WAITFOR RECEIVE. The loop parses each query notification body into a QueryChangeMessage and
 * routes it by name to the registration whose current NotificationId matches. AddNotificationAsync
 * starts the loop on the first registration and takes the connection string and queue from it.
 * RemoveNotificationAsync cancels the loop when the last registration leaves and waits for it to
 * end. Each round first retries registrations, then opens a fresh connection, waits for messages
 * and dispatches them. The Notifications list is the shared state and is only read or written
 * under its own lock.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Platform.Delays;
using Platform.Sql.ChangeMonitor.Models;
using Platform.Tasks;
using Platform.Logging;

namespace Platform.Sql.ChangeMonitor
  {
  /// <summary>
  /// The connection that monitors the SQL message queue. It includes a worker task
  /// to listen for notifications. Notifications are separated by connection and
  /// then queue, as s single connection may have many different queues and each
  /// single queue many difference notification registrations. The interface is
  /// thread-safe as tasks can start and stop notifications.
  /// </summary>
  public class QueryChangeConnection : IQueryChangeConnection
    {
    public QueryChangeConnection(ILogger<QueryChangeConnection> logger, IOptionsMonitor<QueryChangeSettings> options)
      {
      this.Logger = logger;
      this.Options = options;
      }

    private readonly ILogger Logger;
    private readonly IOptionsMonitor<QueryChangeSettings> Options;
    /// <summary>
    /// Registrations served by this loop; the list object also serves as the lock for the start and
    /// stop fields below.
    /// </summary>
    private readonly List<IQueryChangeNotification> Notifications = new List<IQueryChangeNotification>();
    private Task Task = null;
    /// <summary>
    /// A null source means no loop is running, which is what lets the next AddNotificationAsync
    /// start a new one.
    /// </summary>
    private CancellationTokenSource CancellationSource = null;

    public string ConnectionString { get; private set; }

    public string QueueName { get; private set; }

    /// <summary>
    /// Adding the same instance twice throws. The forced registration request runs outside the
    /// lock, and its returned exception is not thrown here: a failed request marks itself failed,
    /// and RecoverAsync retries it on the worker's next round.
    /// </summary>
    public async Task AddNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
      {
      lock (this.Notifications)
        {
        if (this.Notifications.Contains(notification))
          {
          throw new Exception("Duplicate Notification Entry");
          }
        this.Notifications.Add(notification);
        if (this.CancellationSource == null)
          {
          this.CancellationSource = new CancellationTokenSource();
          // The connection string and queue are fixed by whichever notification starts the loop;
          // the factory's key keeps later notifications on the same pair.
          this.ConnectionString = notification.ConnectionString;
          this.QueueName = notification.NotificationQueue;
          CancellationToken token = this.CancellationSource.Token;
          // The token is captured before the lambda, so RunAsync keeps its own token even after
          // RemoveNotificationAsync clears the field.
          this.Task = Task.Run(() => { return this.RunAsync(token); });
          }
        }
      this.Logger?.Information($"Add notification {this.QueueName} {notification.Sql.ReplaceNewLines(" ")}");
      await notification.RequestNotificationAsync(true, cancellationToken);
      }

    /// <summary>
    /// An unknown instance throws. The loop keeps running while any registration remains. Removing
    /// the last one cancels the loop, clears the source so a later add can restart it, and awaits
    /// the worker outside the lock. RunAsync catches the cancellation and exits normally, so the
    /// await completes without throwing.
    /// </summary>
    public async Task RemoveNotificationAsync(IQueryChangeNotification notification, CancellationToken cancellationToken)
      {
      Task cleanup;
      lock (this.Notifications)
        {
        if (!this.Notifications.Contains(notification))
          {
          throw new Exception("Notification entry not found");
          }
        this.Notifications.Remove(notification);
        if (this.Notifications.Count > 0)
          {
          return;
          }
        this.CancellationSource.Cancel();
        this.CancellationSource = null;
        cleanup = this.Task;
        }
      this.Logger?.Information($"Remove notification {this.QueueName}, {notification.Sql.ReplaceNewLines(" ")}");
      await cleanup;
      }

    /// <summary>
    /// Each round waits 10 seconds after a failure, runs RecoverAsync, then opens a new connection
    /// and handles one WAITFOR batch; that connection is disposed at the end of the round. Any
    /// exception sets failed, so the next round forces every registration again. Cancellation and
    /// the two SQL errors below end the loop for good. CancellationSource is then still set, so
    /// AddNotificationAsync will not start another loop while registrations remain.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
      {
      bool failed = false;
      while (true)
        {
        try
          {
          cancellationToken.ThrowIfCancellationRequested();
          if (failed)
            {
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
          await this.RecoverAsync(failed, cancellationToken);
          // Reset only once recovery succeeds; a failure later in the round sets it again in the
          // catch.
          failed = false;
          using SqlConnection connection = await this.ConnectAsync(cancellationToken);
          await this.WaitAsync(connection, cancellationToken);
          }
        catch (Exception exception)
          {
          if (cancellationToken.IsCancellationRequested)
            {
            break;
            }
          if (exception is SqlException sqlException)
            {
            if (sqlException.Class == 11 && sqlException.Number == 0) break; /// Delete cached object.
            if (sqlException.Class == 16 && sqlException.Number == 3204) break; /// Missing service broker interface (manually killed).
            }
          this.Logger?.Error(exception, $"Error during notification {this.QueueName}");
          failed = true;
          }
        }
      }

    /// <summary>
    /// Returns an open connection owned by the caller; if opening fails, the connection is disposed
    /// before the exception propagates.
    /// </summary>
    private async Task<SqlConnection> ConnectAsync(CancellationToken cancellationToken)
      {
      SqlConnection connection = new SqlConnection(this.ConnectionString);
      try
        {
        if (connection.State != System.Data.ConnectionState.Open)
          {
          await connection.OpenAsync(cancellationToken);
          }
        this.Logger.Debug($"Connected {connection.WorkstationId} {connection.ClientConnectionId}");
        return connection;
        }
      catch (Exception)
        {
        connection.Dispose();
        throw;
        }
      }

    private async Task WaitAsync(SqlConnection connection, CancellationToken cancellationToken)
      {
      List<QueryChangeMessage> messages = await this.WaitMessages(connection, cancellationToken);
      await this.ProcessAsync(messages, cancellationToken);
      }

    private async Task<List<QueryChangeMessage>> WaitMessages(SqlConnection connection, CancellationToken cancellationToken)
      {
      using (SqlCommand command = new SqlCommand())
        {
        // With the default of 120 seconds, WAITFOR times out after 120000 ms and the command
        // timeout is 150 s, so the server returns an empty result before the client gives up. The
        // 120 second fallback applies only when no options monitor was supplied.
        TimeSpan delay = this.Options?.CurrentValue.WatchdogTimeout ?? TimeSpan.FromSeconds(120);
        command.Connection = connection;
        command.CommandTimeout = (int)(delay + TimeSpan.FromSeconds(30)).TotalSeconds;
        // Closing brackets in the queue name are doubled so the name stays one bracketed
        // identifier.
        command.CommandText = $"WAITFOR ( RECEIVE * FROM [{this.QueueName?.Replace("]", "]]")}] ), TIMEOUT {(int)delay.TotalMilliseconds}";
        SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await this.ReadAsync(reader, cancellationToken);
        }
      }

    /// <summary>
    /// Rows of any other message type, and rows whose body is not binary, are skipped. An empty
    /// result after the WAITFOR timeout yields an empty list.
    /// </summary>
    private async Task<List<QueryChangeMessage>> ReadAsync(SqlDataReader reader, CancellationToken cancellationToken)
      {
      List<QueryChangeMessage> messages = new List<QueryChangeMessage>();
      if (reader.HasRows)
        {
        while (await reader.ReadAsync(cancellationToken))
          {
          if (reader["message_type_name"] as string != "http://schemas.microsoft.com/SQL/Notifications/QueryNotification")
            {
            continue;
            }
          if (reader["message_body"] is not byte[] body)
            {
            continue;
            }
          // The body is decoded as UTF-16 and its first character is dropped before XML parsing.
          // Info, type and source attributes that are missing or unrecognised fall back to
          // Unknown.
          XDocument document = XDocument.Parse(Encoding.Unicode.GetString(body).Substring(1));
          if (!Enum.TryParse(document.Root.Attribute("info")?.Value, true, out SqlNotificationInfo info))
            {
            info = SqlNotificationInfo.Unknown;
            }
          if (!Enum.TryParse(document.Root.Attribute("type")?.Value, true, out SqlNotificationType type))
            {
            type = SqlNotificationType.Unknown;
            }
          if (!Enum.TryParse(document.Root.Attribute("source")?.Value, true, out SqlNotificationSource source))
            {
            source = SqlNotificationSource.Unknown;
            }
          // The name is the value of the first descendant element, and ProcessAsync matches it
          // against NotificationId.
          string name = document.Root.Descendants().First().Value;
          this.Logger?.LogDebug($"Message {this.QueueName}:{name} {info} {type} {source}");
          messages.Add(new QueryChangeMessage()
            {
            Name = name,
            DateTime = reader.GetDateTime(reader.GetOrdinal("message_enqueue_time")),
            Info = info,
            Source = source,
            Type = type
            });
          }
        }
      return messages;
      }

    /// <summary>
    /// Messages are grouped by name. A name with no current registration is dropped, for example
    /// messages for an id that a later registration has already replaced.
    /// </summary>
    private async Task ProcessAsync(List<QueryChangeMessage> messages, CancellationToken cancellationToken)
      {
      foreach (var group in messages.GroupBy<QueryChangeMessage, string>(m => { return m.Name; }))
        {
        IQueryChangeNotification notification;
        lock (this.Notifications)
          {
          notification = this.Notifications.FirstOrDefault(n => { return n.NotificationId == group.Key; });
          }
        if (notification != null)
          {
          // This re-registration gives the notification a new NotificationId; a failure is thrown
          // so that RunAsync takes its recovery path.
          if (!group.Any(g => { return g.Type == SqlNotificationType.Subscribe; })) // Without a new registration in this batch, request one.
            {
            Exception fail = await notification.RequestNotificationAsync(true, cancellationToken);
            if (fail != null)
              {
              throw fail;
              }
            }
          // For example, Change/Update/Data at 10:00 and 10:02 plus Change/Delete/Data at 10:01
          // become two messages, the first one dated 10:00.
          List<QueryChangeMessage> changes = group
            .GroupBy(m => /// Remove redundant notifications.
              {
              return new { m.Type, m.Info, m.Source };
              })
            .Select(g =>
              {
              return new QueryChangeMessage()
                {
                Name = group.Key,
                DateTime = g.Min(i => i.DateTime), /// The earliest date reported.
                Info = g.Key.Info,
                Type = g.Key.Type,
                Source = g.Key.Source
                };
              }).ToList();
          await notification.RaiseNotificationAsync(changes, cancellationToken);
          }
        }
      }

    /// <summary>
    /// With failed false, only registrations whose last request failed are retried. With failed
    /// true, each one is re-registered and then sent an Error message from the Client source, so
    /// subscribers can reload anything missed while disconnected. The first failing registration
    /// stops the pass and is thrown, and the whole pass repeats on the next round.
    /// </summary>
    private async Task RecoverAsync(bool failed, CancellationToken cancellationToken)
      {
      IQueryChangeNotification[] notifications;
      lock (this.Notifications)
        {
        notifications = this.Notifications.ToArray();/// Create local copy of registrations for loop.
        }
      foreach (IQueryChangeNotification notification in notifications)
        {
        Exception fail = await notification.RequestNotificationAsync(failed, cancellationToken);
        if (fail != null)
          {
          throw fail;
          }
        if (failed)
          { /// To pick up any old missed messages during connection failure we need to prime each stream with a fictions message.
          this.Logger?.LogWarning(new EventId(1, nameof(this.RecoverAsync)), "Recovery {0} {1}", this.QueueName, notification.Sql.ReplaceNewLines(" "));
          List<QueryChangeMessage> changes = new List<QueryChangeMessage>()
            {
            new QueryChangeMessage ()
              {
              Name = notification.NotificationId,
              DateTime = DateTimeOffset.Now,
              Type = SqlNotificationType.Unknown,
              Info = SqlNotificationInfo.Error,
              Source = SqlNotificationSource.Client
              }
            };
          await notification.RaiseNotificationAsync(changes, cancellationToken);
          }
        }
      }
    }
  }
