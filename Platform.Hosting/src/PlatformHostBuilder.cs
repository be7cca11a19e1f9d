/*
 * Builds a generic host preset with a dictionary of default settings taken from the entry
 * assembly, environment variables, command-line arguments and the operating system. The
 * constructor first applies any "-Environment NAME=VALUE" argument pairs to the process
 * environment. It then reads environment variables, assembly attributes and special folders to
 * fill App and Logging keys alongside fixed logging defaults. The argument array and the settings
 * dictionary go into the builder's Properties under "Arguments" and "DefaultSettings". The content
 * root is chosen by whether console input is redirected.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Platform.Hosting
{
    using static global::Platform.StringExtensions;

    public class PlatformHostBuilder : HostBuilder
    {
        public PlatformHostBuilder(string[] arguments)
        {
            // Set up the default arguments, if not provided by the caller
            arguments ??= new string[] { };

            // Set up the host default settings, to be in place before the caller sets anything up.
            var defaultSettings = new Dictionary<string, string>
            {
                { "Logging:IncludeScopes", "false" },
                { "Logging:LogLevel:Default", "Information" },
                { "Logging:Http:IsEnabled", "false" },
                { "Logging:Database:IsEnabled", "false" },
                { "Logging:Database:RetentionInDays", "0" },
                { "Logging:Debug:IsEnabled", "true" },
                { "Logging:Console:IsEnabled", "true" },
                { "Logging:Interactive:IsEnabled", "false" },
                { "Logging:File:IsEnabled", "true" }
            };

            var entryAssembly = Assembly.GetEntryAssembly();
            var entryAssemblyName = entryAssembly.GetName();
            // An assembly with no version gets new Version(), which is 0.0, so App:Version is
            // never null.
            var version = entryAssemblyName.Version ?? new Version();

            // This path comes from the entry assembly's location, while appExeName below comes
            // from the process main module. They can differ, for example when the assembly is a
            // DLL started by a separate host executable.
            var hostFilePath = Path.GetFullPath(Assembly.GetEntryAssembly().Location).MakeValidFilePath();
            var hostFileName = Path.GetFileNameWithoutExtension(hostFilePath).MakeValidFileName();
            var companyName = entryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            var productName = entryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            var titleName = entryAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            var description = entryAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

            var nameCompanyName = companyName ?? "";
            // The product name falls back to the assembly's simple name, then to an empty string.
            // The company name falls back to empty, so the Path.Combine calls below get no null
            // segment.
            var nameProductName = productName ?? entryAssemblyName.Name ?? "";
            var oSServcieName = entryAssemblyName.Name;
            var oSServiceDisplayName = (titleName ?? $"{nameProductName} v{{version}}").Replace("{version}", version.ToString());
            description ??= $"{nameProductName} v{{version}}";
            var oSServiceDescription = description.Replace("{version}", version.ToString());

            // Check for and set up any environment variables, so they're order doesn't matter for providing environment variables via command line yet bot break "run as service" argument
            for (int i = 1; i < arguments.Length; i++)
            {
                // Each argument following one that matches "-Environment" is split on '='.
                // NAME=VALUE sets the process variable, a bare NAME removes it, and a value with
                // more than one '=' is ignored. For example, ["-Environment",
                // "TEST_ENVIRONMENT=QA"] sets TEST_ENVIRONMENT to QA before it is read below.
                if (arguments[i - 1].IsLike("-Environment"))
                {
                    var environmentValue = arguments[i].Split('=');
                    if (environmentValue.Length == 2)
                    {
                        Environment.SetEnvironmentVariable(environmentValue[0], environmentValue[1], EnvironmentVariableTarget.Process);
                    }
                    if (environmentValue.Length == 1)
                    {
                        Environment.SetEnvironmentVariable(environmentValue[0], null, EnvironmentVariableTarget.Process);
                    }
                }
            }
            // These are read only after the argument loop, so variables given with -Environment
            // are seen here. Unset variables put null values into the dictionary.
            var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var testEnvironmentName = Environment.GetEnvironmentVariable("TEST_ENVIRONMENT");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            var hostName = Environment.GetEnvironmentVariable("LocalHostname");
            var instanceName = Environment.GetEnvironmentVariable("LocalInstanceName");
            // LocalHostname takes precedence; when it is unset or empty, COMPUTERNAME is used.
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = computerName;
            }

            // Each data path is special folder, then company, then product, with both names passed
            // through MakeValidFilePath. Path.Combine skips an empty company segment.
            var localDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nameCompanyName.MakeValidFilePath(), nameProductName.MakeValidFilePath());
            var sharedDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), nameCompanyName.MakeValidFilePath(), nameProductName.MakeValidFilePath());
            var personalDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), nameCompanyName.MakeValidFilePath(), nameProductName.MakeValidFilePath());
            var commonDocuments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), nameCompanyName.MakeValidFilePath(), nameProductName.MakeValidFilePath());

            // Both logging path keys point to a Logging folder under the common documents path.
            var logPath = Path.Combine(commonDocuments, "Logging");

            defaultSettings["Logging:Path"] = logPath;
            defaultSettings["Logging:File:Path"] = logPath;

            defaultSettings["App:FilePath"] = hostFilePath;
            defaultSettings["App:FileName"] = hostFileName;

            defaultSettings["App:Version"] = version.ToString();
            defaultSettings["App:EnvironmentName"] = environmentName;
            defaultSettings["App:TestEnvironmentName"] = testEnvironmentName;
            defaultSettings["App:ComputerName"] = computerName;

            defaultSettings["App:LocalDataPath"] = localDataPath;
            defaultSettings["App:SharedDataPath"] = sharedDataPath;
            defaultSettings["App:PersonalDocuments"] = personalDocuments;
            defaultSettings["App:CommonDocuments"] = commonDocuments;

            // The assembly's simple name serves as the application, OS service and service name
            // alike.
            defaultSettings["App:ApplicationName"] = oSServcieName;
            defaultSettings["App:CompanyName"] = nameCompanyName;
            defaultSettings["App:ProductName"] = nameProductName;
            defaultSettings["App:OSServiceDescription"] = oSServiceDescription;
            defaultSettings["App:OSServiceDisplayName"] = oSServiceDisplayName;
            defaultSettings["App:OSServiceName"] = oSServcieName;
            defaultSettings["App:ServiceName"] = oSServcieName;
            defaultSettings["App:HostName"] = hostName;

            // Unlike the other keys, InstanceName is added only when non-empty; otherwise the
            // dictionary has no entry for it.
            if (!string.IsNullOrEmpty(instanceName))
                defaultSettings["App:InstanceName"] = instanceName;

            var appExeName = Process.GetCurrentProcess().MainModule.FileName;
            var appDirectory = Path.GetDirectoryName(appExeName);
            // Redirected console input is taken to mean running as a service. This flag drives
            // both App:IsService and the content directory passed to UseContentRoot.
            var isService = Console.IsInputRedirected;

            defaultSettings["App:ApplicationExecutable"] = appExeName;
            defaultSettings["App:ApplicationDirectory"] = appDirectory;
            defaultSettings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            defaultSettings["App:ContentDirectory"] = isService ? appDirectory : Directory.GetCurrentDirectory();
            defaultSettings["App:IsService"] = isService ? "true" : "false";

            // On a platform that is neither Linux nor Windows, App:OSPlatform gets no entry.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                defaultSettings["App:OSPlatform"] = "Linux";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                defaultSettings["App:OSPlatform"] = "Windows";
            }

            // Save the arguments and the default settings, for use when creating/building the host
            Properties["Arguments"] = arguments;
            Properties["DefaultSettings"] = defaultSettings;

            // Set up the host to look for its content files (appsettings.json that was copied from the project content)
            // in the executable's directory when running as a service, otherwise in the current directory.
            this.UseContentRoot(defaultSettings["App:ContentDirectory"]);
        }
    }
}
