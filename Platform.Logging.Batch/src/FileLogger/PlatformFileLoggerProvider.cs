/*
 * Appends batches of log messages to a text file per local day, renames a file that has reached
 * its size limit to a numbered name, and deletes old files by age and by total size.
 * OnConfigurationChanged sets the directory and base name that every path is built from, so writes
 * and cleanup depend on it having run. Each write calls Rollover first, formats the whole batch
 * into one string, then appends it under DynamicRetry. Failures are reported through
 * SimpleFileLogger and are not rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading;
using System.IO;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Generic;
using System.EnumerableExtensions;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Platform.Logging.FileLogger
{
  [ProviderAlias("File")]
  public class PlatformFileLoggerProvider : PlatformBatchLoggerProvider<PlatformFileLoggerOptions>
  {
    private string _Current;

    private string _Path;
    private string _Name;

    public PlatformFileLoggerProvider(IConfiguration configuration, PlatformBatchLoggerFlushService flushService) : base(configuration, flushService)
    {
      // The working directory is captured once, as the last fallback for the log directory.
      _Current = Directory.GetCurrentDirectory();
    }

    protected override string SectionName => "File";

    internal override PlatformBatchLogger<PlatformFileLoggerOptions> CreateLoggerImplementation(string categoryName)
    {
      return new PlatformFileLogger(this, categoryName);
    }

    protected override void OnConfigurationChanged()
    {
      base.OnConfigurationChanged();

      // The default base name joins the non-empty App service, host and instance names with
      // dashes: "Orders", "" and "2" give "Orders-2"; if all are empty, the name is "Logging".
      var section = new[]
      {
        Configuration.GetValue<string>("App:ServiceName", ""),
        Configuration.GetValue<string>("App:HostName", ""),
        Configuration.GetValue<string>("App:InstanceName", "")
      }.Where(s => !string.IsNullOrEmpty(s)).ToArray();

      var defaultname = string.Join("-", section);
      if (string.IsNullOrEmpty(defaultname))
      {
        defaultname = "Logging";
      }

      // The provider's own setting wins over the shared logging setting, then the working
      // directory; a configured Filename replaces the default name.
      _Path = ProviderOptions.Path ?? LoggingOptions.Path ?? _Current;
      _Name = ProviderOptions.Filename ?? defaultname;

      try
      {
        if (!string.IsNullOrEmpty(_Path) && !Directory.Exists(_Path))
        {
          Directory.CreateDirectory(_Path);
        }
      }
      catch (Exception e)
      {
        // A failed directory creation is only reported, so later writes fail and report their own
        // errors.
        SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to create directory {1}: {2}", SectionName, _Path, e.Message);
      }
    }

    /// <summary>
    /// Retries the action with waits of 10, 20, 40 ms and so on. The tenth failure waits 5120 ms,
    /// doubles the delay to 10240, passes 10000 and ends in a TimeoutException that wraps the last
    /// error. Cancellation, including during a wait, propagates at once.
    /// </summary>
    private async Task DynamicRetry(Func<Task> action, CancellationToken cancellationToken)
    {
      var delay = 10;
      Exception e;
      while (true)
      {
        try
        {
          await action();
          return;
        }
        catch (OperationCanceledException)
        {
          throw;
        }
        catch (Exception ex)
        {
          e = ex;
          await Task.Delay(delay, cancellationToken);
          delay += delay;
          if (delay > 10000)
          {
            break;
          }
        }
      }
      throw new TimeoutException("Too many failed tries", e);
    }

    /// <summary>
    /// The file name uses the local date: without an index it is "{name}_yyyy-MM-dd.log"; index 0
    /// gives "{name}_yyyy-MM-dd_0001.log", so suffixes are one-based and four digits wide.
    /// </summary>
    private string GetFilename(int? index = null)
    {
      if(index.HasValue)
      {
        return String.Format("{0}_{1:yyyy-MM-dd}_{2:0000}.log", _Name, System.DateTimeOffset.Now.ToLocalTime(), index.Value + 1);
      }
      return String.Format("{0}_{1:yyyy-MM-dd}.log", _Name, System.DateTime.Now.ToLocalTime());
    }

    private string GetFilepath(int? index = null)
    {
      return Path.Combine(_Path, GetFilename(index));
    }

    /// <summary>
    /// Renames today's file to the first free numbered name once its length reaches FileSizeLimit
    /// bytes, 10 MiB by default. A missing or smaller file is left alone. If suffixes 0001 to 9999
    /// all exist, or any other error occurs, nothing is renamed; only cancellation escapes.
    /// </summary>
    private async Task Rollover(CancellationToken cancellationToken)
    {
      var filelimit = ProviderOptions.FileSizeLimit ?? 10 * 1024 * 1024;
      var fullname = GetFilepath();
      if (!File.Exists(fullname))
      {
        return;
      }
      try
      {
        var invfo = new FileInfo(fullname);
        if (invfo.Length < filelimit)
        {
          return;
        }
        for (var index = 0; index < 9999; index++)
        {
          cancellationToken.ThrowIfCancellationRequested();
          var bakfullname = GetFilepath(index);
          if (!File.Exists(bakfullname))
          {
            await DynamicRetry(() =>
            {
              File.Move(fullname, bakfullname);
              return Task.CompletedTask;
            }, cancellationToken);
            return;
          }
        }
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Opens today's file for writing with read sharing, positioned at its start. If the file does
    /// not exist, it is first created empty, its creation time is set, and it is then opened the
    /// same way.
    /// </summary>
    private Stream OpenOrCreateStream(string path)
    {
      try
      {
        return File.Open(GetFilepath(), FileMode.Open, FileAccess.Write, FileShare.Read);
      }
      catch (FileNotFoundException)
      {
        using (FileStream fs = File.Open(GetFilepath(), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
          fs.Close();
        }
        File.SetCreationTimeUtc(GetFilepath(), DateTimeOffset.Now.UtcDateTime);
      }
      return File.Open(GetFilepath(), FileMode.Open, FileAccess.Write, FileShare.Read);
    }

    protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
      var filename = String.Format("{0}_{1:yyyy-MM-dd}.log", _Name, System.DateTime.Now.ToLocalTime());
      var fullname = Path.Combine(_Path, filename);

      try
      {
        // Rolling over before the append keeps a full file from taking this batch too.
        await Rollover(CancellationToken.None);

        var messageText = new StringBuilder();
        foreach (var message in messages)
        {
          // Line breaks become CRLF and every continuation line is indented by five spaces, so
          // "a", LF, "b" becomes "a", CRLF, five spaces, "b". Leading and trailing CR and LF are
          // trimmed.
          var t = message.Message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n     ").Trim('\r', '\n');

          messageText.AppendLine($"{GetLogLevelString(message.LogLevel)} {message.Timestamp:HH:mm:ss.fffff} {message.Category} {message.EventId.Id} {message.EventId.Name}");
          messageText.Append("     ");
          messageText.AppendLine(t);

          Exception ex;
          // Consecutive LoggerDetails exceptions whose message is "Details:" or "Context:" add
          // only their indented StackTrace text. The first exception in the chain that does not
          // match is written in full with ToString.
          for (ex = message.Exception;ex != null && ex is LoggerDetails && (ex.Message == "Details:" || ex.Message == "Context:");ex = ex.InnerException)
          {
            messageText.Append("     ");
            messageText.AppendLine(ex.StackTrace.Replace("\r\n", "\r\n     "));
          }
          if (ex != null)
          {
            messageText.Append("     ");
            messageText.AppendLine(ex.ToString().Replace("\r\n", "\r\n     "));
          }
        }

        await DynamicRetry(async () =>
        {
          using (Stream stream = OpenOrCreateStream(GetFilepath()))
          {
            // The stream opens at offset 0, so seeking to the end is what makes this an append.
            // Because of that, StreamWriter writes the UTF-8 byte order mark only into an empty
            // file.
            stream.Seek(0, SeekOrigin.End);
            using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
            {
              await writer.WriteAsync(messageText.ToString());
              await writer.FlushAsync();
              await stream.FlushAsync();
              writer.Close();
              stream.Close();
            }
          }
        }, CancellationToken.None);
      }
      catch (Exception e)
      {
        SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages to {1}: {2}", SectionName, fullname, e.Message);
      }
    }

    /// <summary>
    /// Retention defaults to 90 days, so cleanup is off only when retention resolves to 0 and no
    /// total size limit is set.
    /// </summary>
    protected override bool IsCleanupConfigured()
    {
      var retention = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 90;
      var limit = ProviderOptions.TotalSizeLimit ?? 0;

      return (retention != 0) || (limit != 0);
    }

    /// <summary>
    /// Runs synchronously. The age pass compares file names case-insensitively with the name for
    /// the cutoff date. The yyyy-MM-dd part makes earlier days sort lower, so with retention 90 the
    /// files of earlier days go. Negative retention skips this pass.
    /// </summary>
    protected override Task CleanupLoggingAsync(CancellationToken cancellationToken)
    {
      var retention = ProviderOptions.RetentionInDays ?? LoggingOptions.RetentionInDays ?? 90;
      var limit = (ProviderOptions.TotalSizeLimit ?? 0) * 1024L * 1024L;

      if(retention > 0)
      {
        var filename = String.Format("{0}_{1:yyyy-MM-dd}.log", _Name, (DateTimeOffset.Now.ToLocalTime() - TimeSpan.FromDays(retention)));

        foreach(var file in Directory.GetFiles(_Path, _Name + "_*.log").Where(f => string.Compare(Path.GetFileName(f), filename, true) < 0))
        {
          try
          {
            cancellationToken.ThrowIfCancellationRequested();

            File.Delete(file);
          }
          catch (Exception e)
          {
            // A cancellation thrown inside the try lands in this catch, so checking again rethrows
            // it and ends the loop instead of reporting it.
            cancellationToken.ThrowIfCancellationRequested();

            SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to delete file {1}: {2}", SectionName, file, e.Message);
          }
        }
      }

      if(limit > 0)
      {
        // The limit is TotalSizeLimit megabytes. Newest files by last write time are kept while
        // the remaining budget stays positive; the file that uses it up and all older ones are
        // deleted. With 100 MB and files of 60, 30, 20 and 5 MB, the 20 and 5 MB files go.
        foreach(var file in Directory.GetFiles(_Path, _Name + "_*.log").OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f)))
        {
          try
          {
            var info = new FileInfo(file);
            if (limit > 0)
            {
              limit = limit - info.Length;
              if (limit > 0)
              {
                continue;
              }
            }
            cancellationToken.ThrowIfCancellationRequested();

            File.Delete(file);
          }
          catch (Exception e)
          {
            cancellationToken.ThrowIfCancellationRequested();

            SimpleFileLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to delete file {1}: {2}", SectionName, file, e.Message);
          }
        }
      }

      return Task.CompletedTask;
    }
  }
}
