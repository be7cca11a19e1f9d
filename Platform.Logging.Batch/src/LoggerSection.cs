using System;
using System.Runtime.CompilerServices;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;

using Platform.Tasks;

using Platform.Logging;
using Platform.Logging.Simple;

namespace Platform.Logging
{
    /// <summary>
    /// Class containing an instance of a section in the code. Used to log when entering and leaving.
    /// </summary>
    public class LoggerSection : IDisposable
    {
        private Guid Id;
        private string Name;
        private ILogger Logger;
        private LogLevel Level;
        private ILoggerContext Context;

        private string CallerName;
        private int LineNumber;

        /// <summary>
        /// The constructor logs that the section is entered and saves an identifier.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="level">The log level to use.</param>
        /// <param name="name">A name of the context.</param>
        public LoggerSection(ILogger logger, LogLevel level, string name, ILoggerContext context = null,
            [CallerMemberName]string callerName = "", [CallerLineNumber]int lineNumber = 0)
        {
            // The same identifier is written on entry and on leave, which lets the two log entries
            // be matched.
            Id = Guid.NewGuid();
            Logger = logger;
            Level = level;
            Name = name;
            Context = context;
            CallerName = callerName;
            LineNumber = lineNumber;

            Context = context;

            // A fresh copy of the context is logged, so the caller's context never gets the ENTER
            // key; a null logger skips logging.
            Logger?.Log(new LoggerContext(Context) { [$"ENTER:{Name}"] = Id }, level, "Enter Section", null, LineNumber, CallerName);
        }

        /// <summary>
        /// The dispose logs that the section is left.
        /// </summary>
        public void Dispose()
        {
            // Logs at the level captured in the constructor and reports the caller and line of the
            // section's creation, not of the disposal.
            Logger?.Log(new LoggerContext(Context) { [$"LEAVE:{Name}"] = Id }, Level, "Leave Section", null, LineNumber, CallerName);
        }
    }
}
