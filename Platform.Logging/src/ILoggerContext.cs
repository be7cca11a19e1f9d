using System.Collections.Generic;

namespace Platform.Logging;

/// <summary>
/// Per-call key/value pairs handed to the ILogger extensions; LoggerContext is the implementation.
/// </summary>
public interface ILoggerContext : IEnumerable<KeyValuePair<string, object>>
{
}
