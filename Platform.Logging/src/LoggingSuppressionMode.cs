/*
 * Flags that choose which changes between messages let SuppressDuplicateMessageLogger log again;
 * Manual sets none.
 */
namespace Platform.Logging;

[System.Flags]
public enum LoggingSuppressionMode
{
    Manual = 0,

    EventId = 1,

    ExceptionMessage = 2,

    ExceptionStack = 4,

    Message = 8,

    FormattedText = 16, // Exception + Message

    LogLevel = 32,
}
