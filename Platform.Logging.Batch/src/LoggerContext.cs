using System.Collections.Generic;

namespace Platform.Logging
{
    /// <summary>
    /// Class containing a logger context.
    /// </summary>
    public class LoggerContext : Dictionary<string, object>, ILoggerContext
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LoggerContext() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public LoggerContext(ILoggerContext other)
        {
            // A null source leaves the context empty instead of failing.
            if (other == null) { return; }

            foreach (var kvp in other)
            {
                this[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Constructor taking an even number of alternating key-value arguments.
        /// </summary>
        public LoggerContext(params object[] arguments)
        {
            // Pairs are read as key then value; an odd trailing argument is ignored, e.g. five
            // arguments give two entries.
            for (int index = 0; index < arguments.Length / 2; index++)
            {
                // A repeated key keeps the later value because the indexer overwrites.
                this[arguments[index * 2].ToString()] = arguments[index * 2 + 1];
            }
        }
    }
}
