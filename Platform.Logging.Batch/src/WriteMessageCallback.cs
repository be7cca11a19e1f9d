/*
 * Delegate shape for an asynchronous writer that receives one batch of messages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Platform.Logging;

public delegate Task WriteMessagesCallback(IEnumerable<PlatformBatchLoggerMessage> messages);
