/*
 * Carries one batch of logged messages to handlers of the interactive logger event.
 */
using System;

namespace Platform.Logging.InteractiveLogger
{
    public class PlatformInteractiveLoggerEventArgs : EventArgs
    {
        public PlatformBatchLoggerMessage[] Messages { get; set; }
    }
}
