/*
 * Holds fields for one log file: name, length, service, date text, a number, and creation and
 * modification times.
 */
using System;

namespace Platform.Logging.Models;

public class LogFileInfo
{
    public string Name { get; set; }

    public long Length { get; set; }

    public string Service { get; set; }

    public string Date { get; set; }

    public int Number { get; set; }

    public DateTimeOffset CreationDate { get; set; }

    public DateTimeOffset ModifiedDate { get; set; }
}
