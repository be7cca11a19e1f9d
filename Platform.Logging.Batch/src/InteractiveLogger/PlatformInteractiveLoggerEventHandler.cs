/*
 * Handler signature for events that carry interactive logger event arguments.
 */
using Microsoft.Extensions.Configuration;

namespace Platform.Logging.InteractiveLogger {
    public delegate void PlatformInteractiveLoggerEventHandler(object sender, PlatformInteractiveLoggerEventArgs args);
}
