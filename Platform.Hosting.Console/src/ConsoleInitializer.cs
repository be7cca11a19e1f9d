/*
 * Writes a startup banner for a console host. It reads the application name, version and a fixed
 * list of configuration keys, prints them in cyan, sets the window title when there is a window,
 * and logs the same text. It runs as an initialize task named "HostInitializer" with order 0, does
 * no asynchronous work and returns a completed task.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Platform.Logging;

using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    /// <summary>
    /// Class ConsoleInitializer.
    /// Implements the <see cref="Platform.Hosting.IInitializeTask" />
    /// </summary>
    /// <seealso cref="Platform.Hosting.IInitializeTask" />
    public class ConsoleInitializer : IInitializeTask
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger Logger;
        /// <summary>
        /// The configuration
        /// </summary>
        private readonly IConfiguration Configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleInitializer"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="configuration">The configuration.</param>
        public ConsoleInitializer(ILogger<ConsoleInitializer> logger, IConfiguration configuration)
        {
            this.Logger = logger;
            this.Configuration = configuration;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get { return "HostInitializer"; } }

        /// <summary>
        /// Gets the order.
        /// </summary>
        /// <value>The order.</value>
        public int Order { get { return 0; } }

        /// <summary>
        /// Runs the ASYNC.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task.</returns>
        public Task RunAsync(CancellationToken cancellationToken)
        {
            // Keys print in this order. Empty strings become blank lines that separate groups, and
            // keys with no value are skipped.
            string[] items = // <= table of items/settings to include (blank = empty line)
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
                "Logging:File:Filename",
            };

            string applicationName = Configuration.GetValue(key: "App:ApplicationName", defaultValue: "");
            string version = Configuration.GetValue(key: "App:Version", defaultValue: "");

            // Combines the service, host and instance names through HostPath.Join, passing missing
            // parts as empty strings.
            string fullname = HostPath.Join(
                Configuration.GetValue(key: "App:ServiceName", defaultValue: ""),
                Configuration.GetValue(key: "App:HostName", defaultValue: ""),
                Configuration.GetValue(key: "App:InstanceName", defaultValue: ""));

            StringBuilder information = new();
            
            // Two blank lines before and after the banner keep it apart from other console output.
            information.AppendLine();
            information.AppendLine();
            // For example, name "Sample" and version "1.2" print "Sample v1.2". Both default to
            // empty when missing, which leaves just " v".
            information.AppendLine($"{applicationName} v{version}");
            information.AppendLine($"with name {fullname}");
            information.AppendLine();

            foreach (string item in items)
            {
                // Blank entries only add a line break and are never looked up.
                if (item == "")
                {
                    information.AppendLine();
                    continue;
                }

                string value = Configuration.GetValue(key: item, defaultValue: "");
                // Keys with no value are left out, so the banner lists only configured keys; for
                // example, App:IsService set to "True" prints "App:IsService: True".
                if (!string.IsNullOrEmpty(value: value))
                {
                    information.AppendLine(value: $"{item}: {value}");
                }
            }

            information.AppendLine();
            information.AppendLine();

            #region Set Console Window Settings

            // The title is set only when LargestWindowWidth is nonzero; otherwise it is skipped.
            if (System.Console.LargestWindowWidth != 0)
            {
                System.Console.Title = $"{applicationName} v{version} ({fullname})";
            }
            
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(value: information.ToString());
            // Restores the default colours so later output is not cyan.
            System.Console.ResetColor();

            // The same text is passed as log details so it also reaches the log sinks.
            Logger.Information(message: "Host Initialized", details: information.ToString()); 

            #endregion
                        
            return Task.CompletedTask;
        }
    }
}
