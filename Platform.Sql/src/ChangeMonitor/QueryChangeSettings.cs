/*
 * WatchdogTimeout bounds each WAITFOR RECEIVE round in the connection loop.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Platform.Sql.ChangeMonitor
  {
  public class QueryChangeSettings
    {
    public TimeSpan WatchdogTimeout { get; set; } = TimeSpan.FromSeconds(120);
    }
  }
