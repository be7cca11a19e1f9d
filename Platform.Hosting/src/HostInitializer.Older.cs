/*
 * Builds a startup summary from configuration and writes it to the console and the logger. The
 * summary opens with an "App:Name vApp:Version" header, followed by selected "App:" and "Logging:"
 * settings as "key: value" lines, with blank lines between groups. Settings that are unset or
 * empty are left out. The task reports an Order of 0.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services.Abstract;

namespace Platform.Hosting
{
    public class HostInitializer : IInitializeTask
    {
        private readonly ILogger Logger;
        private readonly IConfiguration Configuration;

        public HostInitializer(ILogger<HostInitializer> logger, IConfiguration configuration) 
        {
            this.Logger = logger;
            this.Configuration = configuration;
        }

        public int Order => 0;

        public Task RunAsync(CancellationToken cancellationToken)
        {
            // Empty strings here are group separators rather than keys, and each one emits a blank
            // line.
            var keys = new []
            {
                "App:CompanyName",
                "App:ProductName",
                "App:ServiceDescription",
                "App:ServiceDisplayName",
                "App:ServiceName",
                "",
                "App:FilePath",
                "App:FileName",
                "App:Environment",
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

            var info = new StringBuilder();
            // A missing name or version becomes empty, so the header can shrink to " v".
            info.AppendLine(Configuration.GetValue<string>("App:Name", "") + " v" + Configuration.GetValue<string>("App:Version", ""));
            info.AppendLine();

            foreach (var key in keys)
            {
                if (key == "")
                {
                    info.AppendLine();
                }
                else
                {
                    var val = Configuration.GetValue<string>(key, "");
                    // Unset keys and empty values are skipped, so a group can end up as only its
                    // blank separator.
                    if (!String.IsNullOrEmpty(val))
                    {
                        info.AppendLine(key + ": " + val);
                    }
                }

            }
            Console.WriteLine(info.ToString());

            // The summary text goes to the logger as an argument alongside the fixed message.
            Logger.Information("Host Initialized", info.ToString());
            return Task.CompletedTask;
        }
    }
}
