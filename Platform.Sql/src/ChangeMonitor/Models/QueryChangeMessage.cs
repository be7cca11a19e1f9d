/*
 * Holds one query notification message: its registration name, its time, and the info, type and
 * source values it reports.
 */
using System;

using Microsoft.Data.SqlClient;

namespace Platform.Sql.ChangeMonitor.Models
  {
  public class QueryChangeMessage
    {
    public string Name { get; set; }
    public DateTimeOffset DateTime { get; set; }
    public SqlNotificationInfo Info { get; set; }
    public SqlNotificationType Type { get; set; }
    public SqlNotificationSource Source { get; set; }
    }
  }
