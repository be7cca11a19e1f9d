using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.Hosting
{
    /// <summary>
    /// Named values on the process command line, given as "-Name value", "--Name value",
    /// "/Name value", "Name=value" or "-Name=value"; names match without regard to case, and a
    /// name given without a value yields "".
    /// </summary>
    public static class CommandLineArguments
    {
        public static string? GetFirstByName(string name) => GetAllByName(name).FirstOrDefault();

        public static IEnumerable<string> GetAllByName(string name)
        {
            var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
            for (var i = 0; i < arguments.Length; i++)
            {
                var isFlag = arguments[i].StartsWith("-") || arguments[i].StartsWith("/");
                var text = arguments[i].TrimStart('-', '/');
                var equals = text.IndexOf('=');
                if (equals >= 0)
                {
                    if (string.Equals(text.Substring(0, equals), name, StringComparison.OrdinalIgnoreCase))
                        yield return text.Substring(equals + 1);
                }
                else if (isFlag && string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                {
                    // The next argument is the value unless it is another flag.
                    yield return i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-") ? arguments[++i] : "";
                }
            }
        }
    }
}
