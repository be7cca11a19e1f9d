/*
 * Resolves variables written as {:path} in configuration values by looking each path up in the
 * root configuration. Reads through the indexer, children and sections all return wrapped objects,
 * so resolution applies at every depth, while writes and reload tokens go to the wrapped
 * configuration. Resolution runs in repeated passes until a pass finds no brace group, which lets
 * a looked-up value contain further variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Platform.Hosting.Configuration
{
    internal class ConfigurationWithVariables
    {
        protected readonly IConfiguration Configuration;
        protected readonly IConfigurationRoot ConfigurationRoot;

        public ConfigurationWithVariables(IConfiguration configuration, IConfigurationRoot root)
        {
            Configuration = configuration;
            ConfigurationRoot = root;
        }

        public string this[string key]
        {
            get => ReplaceVariables(Configuration[key]);
            set => Configuration[key] = value;
        }

        /// <summary>
        /// Each child is wrapped with the same root, so variables in nested sections still resolve
        /// against the top-level configuration.
        /// </summary>
        public IEnumerable<IConfigurationSection> GetChildren() =>
            Configuration.GetChildren().Select(c => (IConfigurationSection) new ConfigurationSectionWithVariables(c, ConfigurationRoot));

        public IConfigurationSection GetSection(string key) => new ConfigurationSectionWithVariables(Configuration.GetSection(key), ConfigurationRoot);

        public IChangeToken GetReloadToken() => Configuration.GetReloadToken();

        /// <summary>
        /// Null input skips the loop and returns null. For example, "a{:x}b" with x = "1" becomes
        /// "a1b" on the first pass, and the second pass finds no braces and stops.
        /// </summary>
        protected string? ReplaceVariables(string? source)
        {
            var infiniteLoopBreak = 0;
            while (source != null)
            {
                if (ReplaceVariables(ref source))
                {
                    break;
                }
                // A value that refers to itself, such as x = "{:x}", never settles, so the 100th
                // pass that still replaces something throws.
                if (infiniteLoopBreak++ == 99)
                {
                    throw new Exception("Configuration contains an infinite reference loop for " + source);
                }
            }
            return source;
        }

        /// <summary>
        /// One pass: text outside braces is copied, and each balanced outermost group is replaced
        /// by the looked-up value. Returns false if any group was closed, so the caller runs
        /// another pass.
        /// </summary>
        private bool ReplaceVariables(ref string source)
        {
            var result = new StringBuilder();
            var isReady = true;
            var level = 0;
            var mark = -1;
            for (var i = 0; i < source.Length; i++)
            {
                var ch = source[i];
                if (ch == '{')
                {
                    // Nested opening braces only raise the depth; mark stays at the first
                    // character after the outermost brace.
                    if (level++ == 0)
                    {
                        mark = i + 1;
                    }
                    continue;
                }
                if (level == 0)
                {
                    result.Append(source[i]);
                    continue;
                }
                if (ch == '}' && level > 0)
                {
                    level--;
                    if (level == 0)
                    {
                        var key = source.Substring(mark, i - mark);
                        if (key.StartsWith(":"))
                        {
                            // Trim removes colons at both ends before the lookup, and a missing
                            // key yields empty text. A group whose text does not start with a
                            // colon is dropped entirely.
                            result.Append(ConfigurationRoot.GetSection(key.Trim(':')).Value ?? "");
                        }
                        isReady = false;
                    }
                }
            }
            if (level > 0)
            {
                // An unclosed group is copied back verbatim from its opening brace onward.
                result.Append(source.Substring(mark - 1));
            }
            source = result.ToString();
            return isReady;
        }
    }
}
