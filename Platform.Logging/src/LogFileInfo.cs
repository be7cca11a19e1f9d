/*
 * Plain mutable holder for one log file's metadata, with no logic or validation of its own.
 */
using System;

namespace Platform.Logging;

public class LogFileInfo
{
    public string Name      { get; set; }
    public long   Length    { get; set; }
    public string Service   { get; set; }
    /// <summary>
    /// Kept as text and never parsed here, unlike the two offset-aware timestamps below.
    /// </summary>
    public string Date      { get; set; }
    public int    Number    { get; set; }
    public DateTimeOffset CreationDate { get; set; }
    public DateTimeOffset ModifiedDate { get; set; }
}
