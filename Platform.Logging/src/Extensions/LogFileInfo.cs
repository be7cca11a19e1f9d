/*
 * Mutable data holder with no logic; all seven properties have public getters and setters and no
 * validation.
 */
using System;

namespace Platform.Logging.Extensions;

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
