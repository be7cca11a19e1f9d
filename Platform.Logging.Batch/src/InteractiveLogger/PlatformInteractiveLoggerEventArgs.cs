/*
 * Carries one batch of log messages to interactive event handlers.
 */
using System;

namespace Platform.Logging.InteractiveLogger
{
  public class PlatformInteractiveLoggerEventArgs : EventArgs
  {
    public PlatformBatchLoggerMessage[] Messages { get; set; }
  }
}
