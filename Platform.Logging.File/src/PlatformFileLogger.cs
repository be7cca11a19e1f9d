/*
 * Writes batched log messages to dated text files and enforces retention rules on them. LogFile
 * reads its settings from Logging:Options, overlaid by its own section. Before each batch is
 * appended, the day's file is rolled over to a numbered backup once it reaches the size limit, and
 * long message details can go to separate files linked from the main log. Cleanup removes files by
 * age, by total size and by free disk space. Disk errors are retried with growing delays, and
 * errors that persist are reported through SimpleLogger instead of being thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging
{
    public static class PlatformFileLoggerExtensions
    {
        /// <summary>
        /// A provider that fails to construct is reported and skipped, and the builder is still
        /// returned so the registration chain continues.
        /// </summary>
        public static ILoggingBuilder AddPlatformFileLogger(this ILoggingBuilder builder, IConfiguration configuration)
        {
            try
            {
                builder.AddPlatformBatchLoggerProvider(new FileLogger.PlatformFileLoggerProvider(configuration));
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteLine("Failed to add Platform File Logger: {0}", ex.Message);
            }
            return builder;
        }
    }

    public class LogFile
    {
        private readonly IConfiguration Configuration;
        private readonly string CurrentDirectory;
        private readonly string SectionName;
        private readonly string SourceName;
        private IConfiguration Section;

        private string FilePath;
        private string DetailsPath;

        private string FilePrefix;
        private long FileSizeLimit;
        private int RetentionDays;
        private long RetentionSize;
        private long RetentionDisk;
        private int? MaximumDetailSize;
        private bool UseExternalDetailFiles;

        private static long LastTick = 0;
        
        public LogFile(IConfiguration configuration, string section, string source = null)
        {
            CurrentDirectory = Directory.GetCurrentDirectory();
            Configuration = configuration;
            SectionName = section;
            SourceName = source;
            if (string.IsNullOrEmpty(SourceName))
            {
                // The default source joins the App service, host and instance names, skipping
                // empty ones: service "orders", no host and instance "2" give "orders-2". If all
                // three are empty, the section name is used, and then "Logging".
                var values = new string[]
                {
                    configuration.GetValue<string>("App:ServiceName", ""),
                    configuration.GetValue<string>("App:HostName", ""),
                    configuration.GetValue<string>("App:InstanceName", "")
                }.Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                SourceName = string.Join("-", values);
                if (string.IsNullOrEmpty(SourceName))
                {
                    SourceName = SectionName;
                }

                if (string.IsNullOrEmpty(SourceName))
                {
                    SourceName = "Logging";
                }
            }
            // Keeps the source free of underscores, which GetFilename puts between prefix and date
            // and which the cleanup patterns match on.
            SourceName = SourceName.Replace("_", "-");
            LoadConfiguration();
        }

        public void LoadConfiguration()
        {
            Section = Configuration.GetSection("Logging");
            // Logging:Options supplies shared defaults, and Logging:<section> (for example
            // Logging:File) is bound over them, so a key set in both takes the section's value.
            var options = Section.GetSection("Options").Get<FileLogger.PlatformFileLoggerOptions>() ?? new FileLogger.PlatformFileLoggerOptions();
            Section.GetSection(SectionName).Bind(options);

            // The path falls back to the working directory captured in the constructor. The size
            // limit defaults to 10 * 1024 * 1024 = 10,485,760 bytes and retention to 90 days,
            // while the total-size and disk limits default to 0, which disables those cleanups.
            FilePath = options.Path ?? CurrentDirectory;
            FilePrefix = options?.Filename ?? SourceName;

            FileSizeLimit = options?.FileSizeLimit ?? 1024 * 1024 * 10;
            RetentionDays = options?.RetentionInDays ?? 90;
            RetentionSize = options?.TotalSizeLimit ?? 0;
            RetentionDisk = options?.DiskSpaceLimit ?? 0;

            DetailsPath = Path.Combine(FilePath, "Details");
            MaximumDetailSize = options?.MaximumDetailSize;
            UseExternalDetailFiles = options?.UseExternalDetailFiles ?? false;

            try
            {
                if (!string.IsNullOrEmpty(FilePath) && !Directory.Exists(FilePath))
                {
                    Directory.CreateDirectory(FilePath);
                }
                if (UseExternalDetailFiles && !string.IsNullOrEmpty(DetailsPath) && !Directory.Exists(DetailsPath))
                {
                    Directory.CreateDirectory(DetailsPath);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteLine(Section, "{0} Logger Failed to create directory {1}: {2}", SectionName, FilePath, ex.Message);
            }
        }

        /// <summary>
        /// Appends a whole batch to today's file in one write. The path is taken before Rollover
        /// runs, so if Rollover moves a full file away, the batch starts a new file under the same
        /// name. Rollover gets CancellationToken.None, so cancellation never skips it.
        /// </summary>
        public async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
        {
            var filepath = GetFilepath();
            try
            {
                await Rollover(CancellationToken.None);
                var builder = new StringBuilder();
                foreach (var message in messages)
                {
                    var detailFilename = UseExternalDetailFiles ? GetDetailFilename() : "...";
                    var detailFilepath = UseExternalDetailFiles ? $"file://{Path.Combine(DetailsPath, detailFilename)}" : $"...";
                    string detail = null;
                    var messageContent = message.GetMessageText(MaximumDetailSize, detailFilepath, ref detail);
                    if (UseExternalDetailFiles && detail != null)
                    {
                        await WriteFileAsync(Path.Combine(DetailsPath, detailFilename), true, detail, cancellationToken);
                    }
                    builder.Append(messageContent);
                }
                await WriteFileAsync(filepath, false, builder.ToString(), cancellationToken);
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, ends here and is reported, so the caller
                // never sees an exception from a failed or cancelled batch.
                SimpleLogger.WriteLine(Section, "{0} Logger Failed to write messages to {1}: {2}", SectionName, filepath, ex.Message);
            }
        }

        public bool IsCleanupConfigured()
        {
            return RetentionDays != 0 || RetentionSize != 0 || RetentionDisk != 0;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so exceptions, cancellation included,
        /// are thrown from the call itself. The catch checks the token again, so a cancellation is
        /// rethrown instead of being reported as a failed delete.
        /// </summary>
        public Task CleanupLoggingAsync(CancellationToken cancellationToken)
        {
            if (RetentionDays > 0)
            {
                // The cutoff is the daily file name for RetentionDays ago. Because dates are
                // yyyy-MM-dd, an ignore-case string comparison orders names by date, so files
                // dated earlier are deleted. Backups of the cutoff day survive, because their '_'
                // after the date sorts above the '.' in the cutoff name.
                var filename = string.Format("{0}_{1:yyyy-MM-dd}.log", FilePrefix, DateTimeOffset.Now.ToLocalTime() - TimeSpan.FromDays(RetentionDays));
                foreach (string file in Directory.GetFiles(FilePath, FilePrefix + "_*.log").Where(f => string.Compare(Path.GetFileName(f), filename, true) < 0))
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        SimpleLogger.WriteLine(Section, "{0} Logger Failed to delete file {1}: {2}", SectionName, file, ex.Message);
                    }
                }
            }

            if (RetentionSize > 0)
            {
                // Files are walked newest first and each size is subtracted from the budget; the
                // file that brings it to zero or below is deleted, and so is every older file.
                // With a 25 MB limit and three 10 MB files, 15 MB and then 5 MB remain, and the
                // third file, which would leave -5, is deleted.
                var remainingSize = RetentionSize;
                foreach (string file in Directory.GetFiles(FilePath, FilePrefix + "_*.log").OrderByDescending(f => File.GetLastWriteTimeUtc(f)))
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        if (remainingSize > 0)
                        {
                            remainingSize -= fileInfo.Length;
                            if (remainingSize > 0) continue;
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        SimpleLogger.WriteLine(Section, "{0} Logger Failed to delete file {1}: {2}", SectionName, file, ex.Message);
                    }
                }
            }

            // Deletes the oldest *.log file in the folder, whatever its prefix, one file at a
            // time, and re-reads free space after each delete until it exceeds RetentionDisk.
            if (RetentionDisk > 0)
            {
                var failedFiles = new HashSet<string>();
                while (true)
                {
                    // On Windows the drive is found by matching its root name to the path root; if
                    // no ready drive matches, info is null and the loop stops.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        var info = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && string.Equals(d.Name, Path.GetPathRoot(FilePath), StringComparison.OrdinalIgnoreCase));
                        if (info?.AvailableFreeSpace == null || info.AvailableFreeSpace > RetentionDisk) break;
                    }
                    else
                    {
                        var info = new DriveInfo(FilePath);
                        if (info?.AvailableFreeSpace == null || info.AvailableFreeSpace > RetentionDisk) break;
                    }
                    var file = Directory.GetFiles(FilePath, "*.log").Where(f => !failedFiles.Contains(f)).OrderBy(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
                    // Stops when nothing is left to delete; a file whose delete failed is skipped
                    // in later passes.
                    if (file == null) break;
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        failedFiles.Add(file);
                        SimpleLogger.WriteLine(Section, "{0} Logger Failed to delete file {1}: {2}", SectionName, file, ex.Message);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Without an index this returns the daily name, prefix_yyyy-MM-dd.log. Index 0 gives the
        /// first backup, prefix_yyyy-MM-dd_0001.log, because the number is index + 1 padded to four
        /// digits.
        /// </summary>
        private string GetFilename(int? index = null)
        {
            if (index == null)
            {
                return string.Format("{0}_{1:yyyy-MM-dd}.log", FilePrefix, DateTime.Now.ToLocalTime());
            }
            return string.Format("{0}_{1:yyyy-MM-dd}_{2:0000}.log", FilePrefix, DateTimeOffset.Now.ToLocalTime(), index.Value + 1);
        }

        /// <summary>
        /// Names use local time to five fractional digits. If the clock tick equals the last one
        /// issued, it is moved one tick ahead before formatting.
        /// </summary>
        private string GetDetailFilename()
        {
            var now = DateTimeOffset.Now.ToLocalTime();
            var tick = now.Ticks;
            if (tick == LastTick)
            {
                now = now.AddTicks(1);
                tick++;
            }
            LastTick = tick;
            return $"{FilePrefix}_{now:yyyy-MM-dd_HH-mm-ss_fffff}.log";
        }

        private string GetFilepath(int? index = null)
        {
            return Path.Combine(FilePath, GetFilename(index));
        }

        /// <summary>
        /// Retries until the action succeeds, doubling the wait from 10 ms. The tenth failure waits
        /// 5120 ms and raises the delay to 10,240, past the 10,000 cap. So after ten attempts and
        /// 10,230 ms of waiting, a TimeoutException wrapping the last error is thrown.
        /// Cancellation, including cancellation during the wait, propagates at once.
        /// </summary>
        private async Task DynamicRetry(Func<Task> action, CancellationToken cancellationToken)
        {
            var delay = 10;
            Exception lastException;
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
                    lastException = ex;
                    await Task.Delay(delay, cancellationToken);
                    delay += delay;
                    if (delay > 10000)
                        break;
                }
            }
            throw new TimeoutException("Too many failed tries", lastException);
        }

        /// <summary>
        /// Renames today's file to the first unused backup name once it reaches FileSizeLimit,
        /// trying indexes 0 to 9998 (_0001 to _9999). Errors other than cancellation are swallowed,
        /// so a rollover that fails, or finds no free name, leaves later batches appending to the
        /// same file.
        /// </summary>
        private async Task Rollover(CancellationToken cancellationToken)
        {
            var fullname = GetFilepath();
            if (!File.Exists(fullname))
            {
                return;
            }
            try
            {
                var fileInfo = new FileInfo(fullname);
                if (fileInfo.Length < FileSizeLimit)
                {
                    return;
                }

                for (int i = 0; i < 9999; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var bakfullname = GetFilepath(i);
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
            catch
            {
            }
        }
        
        /// <summary>
        /// Opens the file for writing while letting readers share it. A missing file is created
        /// empty with CreateNew, stamped with the current UTC creation time and reopened. If
        /// another writer creates it first, CreateNew throws and the surrounding DynamicRetry tries
        /// again.
        /// </summary>
        private Stream OpenOrCreateStream(string path)
        {
            try
            {
                return File.Open(path, FileMode.Open, FileAccess.Write, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                Stream stream;
                using (stream = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    stream.Close();
                }
                File.SetCreationTimeUtc(path, DateTimeOffset.Now.UtcDateTime);
                return File.Open(path, FileMode.Open, FileAccess.Write, FileShare.Read);
            }
        }

        /// <summary>
        /// Each attempt reopens the file: append mode seeks to the end and overwrite mode truncates
        /// to zero. StreamWriter with UTF-8 writes a byte-order mark only at the start of a stream,
        /// so new or truncated files get one and appended batches do not.
        /// </summary>
        private async Task WriteFileAsync(string filepath, bool overwrite, string content, CancellationToken cancellationToken)
        {
            await DynamicRetry(async () =>
            {
                using (var stream = OpenOrCreateStream(filepath))
                {
                    if (!overwrite)
                    {
                        stream.Seek(0, SeekOrigin.End);
                    }
                    else
                    {
                        stream.SetLength(0);
                        stream.Position = 0;
                    }
                    using (var writer = new StreamWriter(stream, Encoding.UTF8))
                    {
                        await writer.WriteAsync(content);
                        await writer.FlushAsync();
                        await stream.FlushAsync();
                        writer.Close();
                        stream.Close();
                    }
                }
            }, cancellationToken);
        }
    }
}
