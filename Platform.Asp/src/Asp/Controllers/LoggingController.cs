/*
 * Serves log files over HTTP. One endpoint lists the .log files that match a name pattern, with
 * metadata parsed from each file name. The other returns a byte range of a single file as plain
 * text. Both endpoints first check the Enabled flag in the live options and answer 404 when it is
 * off. The log directory is resolved from configuration on every request: the file-specific path
 * first, then the general logging path, then the current directory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Platform.Asp.Options;
using Platform.Asp.OpenApi;
using Platform.Logging;
using System.Collections.Generic;
using Platform.Logging.Models;
using System;
using System.Linq;
using System.IO;

namespace Platform.Asp.Controllers
{
    [ApiController]
    [Authorize(Policy = "LoggingPolicy")]
    [ApiExplorerSettings(GroupName = "Logging")]
    [ApiExplorerAuthorization(Scopes = "LoggingApi")]
    public class LoggingController : ControllerBase
    {
        private readonly IConfiguration Configuration;

        /// <summary>
        /// Read through CurrentValue on each request, so a reloaded Enabled setting applies without
        /// rebuilding the controller.
        /// </summary>
        private readonly IOptionsMonitor<LoggingApiOptions> OptionsMonitor;

        #region Constructors

        public LoggingController(IConfiguration configuration, IOptionsMonitor<LoggingApiOptions> optionsMonitor)
        {
            Configuration = configuration;
            OptionsMonitor = optionsMonitor;
        }

        #endregion

        #region GetFiles

        [HttpGet]
        [Route("api/Logging")]
        [Produces("application/json")]
        [ProducesResponseType(statusCode: 200, Type = typeof(LogFileInfo))]
        [ProducesResponseType(statusCode: 404)]
        public ActionResult<IEnumerable<LogFileInfo>> GetFiles(string pattern = "*")
        {
            if (!OptionsMonitor.CurrentValue.Enabled)
            {
                return NotFound("Service is disabled");
            }

            // ".log" is appended to the pattern, so the default "*" lists every .log file, and
            // "api*" matches "api_x.log".
            var result = Directory.GetFiles(GetPath(), pattern + ".log").Select(path => CreateLogFileInfo(path)).ToList();

            return result;
        }

        #endregion

        #region GetFile

        [HttpGet]
        [Route("api/Logging/File/{filename}")]
        [Produces("text/plain")]
        [ProducesResponseType(statusCode: 200)]
        [ProducesResponseType(statusCode: 404)]
        public IActionResult GetFile(string filename, long? skip = null, long? take = null)
        {
            if (!OptionsMonitor.CurrentValue.Enabled)
            {
                return NotFound("Service is disabled");
            }

            string basePath = GetPath();
            // An empty base path means the current directory; resolving full paths collapses ".."
            // segments so the prefix check compares real locations.
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string path = Path.GetFullPath(Path.Combine(baseFullPath, filename + ".log"));
            // The trailing separator stops a sibling directory such as "logs2" from passing a
            // check against "logs".
            string basePrefix = Path.EndsInDirectorySeparator(baseFullPath) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;

            // A filename that resolves outside the log directory, such as "../other", gets 404
            // instead of being read.
            if (!path.StartsWith(basePrefix, StringComparison.Ordinal))
            {
                return NotFound();
            }

            // FileShare.ReadWrite allows opening a file the logger still has open for writing.
            using (FileStream fileStream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                skip = skip ?? 0;
                // Take is clamped to the bytes left after skip; for example, length 1000, skip 900
                // and take 500 give 100.
                take = Math.Min(take ?? fileStream.Length, fileStream.Length - skip.Value);

                fileStream.Seek(skip.Value, SeekOrigin.Begin);
                byte[] buffer = new byte[take.Value];
                int read = fileStream.Read(buffer, 0, buffer.Length);
                // One Read call may return fewer bytes than asked, so the buffer is trimmed to the
                // count actually read.
                if (read < buffer.Length)
                {
                    Array.Resize(ref buffer, read);
                }

                return new FileContentResult(buffer, System.Net.Mime.MediaTypeNames.Text.Plain)
                {
                    FileDownloadName = filename
                };
            }
        }

        #endregion

        #region GetPath + CreateLogFileInfo

        /// <summary>
        /// Binds both option sections again on each call, so configuration changes are picked up
        /// without caching.
        /// </summary>
        private string GetPath()
        {
            PlatformBatchLoggerOptions baseOptions = new PlatformBatchLoggerOptions();
            Configuration.GetSection("Logging").Bind(baseOptions);

            Logging.FileLogger.PlatformFileLoggerOptions options = new Logging.FileLogger.PlatformFileLoggerOptions();
            Configuration.GetSection("Logging:File").Bind(options);

            string currentDirectory = Directory.GetCurrentDirectory();

            return options.Path ?? baseOptions.Path ?? currentDirectory;
        }

        /// <summary>
        /// Splits the extension-less name on underscores: "api_d1_3" gives service "api", date "d1"
        /// and number 3; "api" alone gives an empty date and number -1.
        /// </summary>
        private LogFileInfo CreateLogFileInfo(string path)
        {
            FileInfo fileInfo = new FileInfo(path);

            string name = Path.GetFileNameWithoutExtension(fileInfo.FullName);
            string[] split = name.Split('_');

            string service = split[0];
            string date = split.Length >= 2 ? split[1] : "";
            // Only exactly three parts yield a number; two parts or four or more leave it at -1.
            int number = split.Length == 3 ? int.Parse(split[2]) : -1;

            return new LogFileInfo
            {
                Name = name,
                Length = fileInfo.Length,
                Service = service,
                Date = date,
                Number = number,
                CreationDate = new DateTimeOffset(fileInfo.CreationTimeUtc, TimeSpan.Zero),
                ModifiedDate = new DateTimeOffset(fileInfo.LastWriteTimeUtc, TimeSpan.Zero)
            };
        }

        #endregion
    }
}
