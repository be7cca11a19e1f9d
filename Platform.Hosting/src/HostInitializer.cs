/*
 * Prints a startup banner of the host's configuration. It reads the application name, version and
 * a fixed list of App and Logging keys, formats them into one text block, writes it in cyan to the
 * console, and passes the same text to the logger. The keys match those that PlatformHostBuilder
 * fills in its default settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public partial class HostInitializer : IInitializeTask
    {
        private readonly ILogger Logger;
        private readonly IConfiguration Configuration;

        public HostInitializer(ILogger<HostInitializer> logger, IConfiguration configuration)
        {
            Logger = logger;
            Configuration = configuration;
        }

        public string Name { get; } = "HostInitializer";
        public int Order => 0;

        /// <summary>
        /// Runs synchronously and returns an already completed task. Keys whose value is missing or
        /// empty are left out. The blank lines from separator entries are still written, so a group
        /// with no values shows only blank lines.
        /// </summary>
        public Task RunAsync(CancellationToken cancellationToken)
        {
            // Ordered list of keys to print; each empty entry is a group separator that produces a
            // blank line instead of a lookup.
            var configKeys = new[]
            {
                 "App:CompanyName",
                 "App:ProductName",
                 "",
                 "App:ServiceName",
                 "App:HostName",
                 "App:InstanceName",
                 "",
                 "App:OSServiceDescription",
                 "App:OSServiceDisplayName",
                 "App:OSServiceName",
                 "",
                 "App:FilePath",
                 "App:FileName",
                 "App:EnvironmentName",
                 "App:TestEnvironmentName",
                 "",
                 "App:OSPlatform",
                 "App:IsService",
                 "App:ApplicationExecutable",
                 "App:ApplicationDirectory",
                 "App:StartupDirectory",
                 "App:ContentDirectory",
                 "",
                 "App:LocalDataPath",
                 "App:SharedDataPath",
                 "App:PersonalDocuments",
                 "App:CommonDocuments",
                 "",
                 "Logging:Path",
                 "Logging:File:Path",
                 "Logging:File:Filename"
            };

            var appName = Configuration.GetValue("App:ApplicationName", "");
            var version = Configuration.GetValue("App:Version", "");
            // App:InstanceName is only set by the builder when LocalInstanceName is non-empty, so
            // here it may fall back to an empty string.
            var instanceName = HostPath.Join(Configuration.GetValue("App:ServiceName", ""), Configuration.GetValue("App:HostName", ""), Configuration.GetValue("App:InstanceName", ""));
            var output = new System.Text.StringBuilder();

            output.AppendLine();
            output.AppendLine();
            output.AppendLine($"{appName} v{version}");
            output.AppendLine($"with name {instanceName}");
            output.AppendLine();
            foreach (var key in configKeys)
            {
                if (key == "")
                {
                    output.AppendLine();
                    continue;
                }
                var value = Configuration.GetValue(key, "");
                if (!string.IsNullOrEmpty(value))
                {
                    output.AppendLine($"{key}: {value}");
                }
            }
            output.AppendLine();
            output.AppendLine();
            // The title is set only when LargestWindowWidth is nonzero; the banner itself is
            // written either way.
            if (Console.LargestWindowWidth != 0)
            {
                Console.Title = $"{appName} v{version} ({instanceName})";
            }

            // The color is reset right after the write so later console output isn't left cyan.
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(output.ToString());
            Console.ResetColor();

            Logger.Information("Host Initialized", output.ToString());

            return Task.CompletedTask;
        }
    }
}
