/*
 * Builds one shared table of default settings from the entry assembly's metadata and file
 * location, the environment name and the user's local application data folder, then layers it
 * under the other configuration sources of a host. The static constructor fills DefaultSettings
 * and the assembly properties once, on first use of the class, before any method runs.
 * InitConfiguration reads that table on every call and puts it first, so JSON files, user secrets,
 * environment variables and command-line arguments added after it override its values.
 * AddConfiguration only passes InitConfiguration to the host builder's app configuration step.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using static Platform.StringExtensions;

namespace Platform.Hosting
{
    /// <summary>
    /// Provides a host configuration.
    /// </summary>
    public static class HostConfiguration
    {
        /// <summary>Gets the default settings.</summary>
        public static Dictionary<string, string> DefaultSettings { get; }

        /// <summary>Gets the entry assembly.</summary>
        public static Assembly EntryAssembly { get; private set; }

        /// <summary>Gets the entry assembly name.</summary>
        public static AssemblyName EntryAssemblyName { get; private set; }

        /// <summary>Gets the entry assembly version.</summary>
        public static Version EntryAssemblyVersion { get; private set; }

        /// <summary>Gets the entry assembly file path.</summary>
        public static string EntryAssemblyFilePath { get; private set; }

        /// <summary>Gets the entry assembly file name.</summary>
        public static string EntryAssemblyFileName { get; private set; }

        /// <summary>Gets the entry assembly company.</summary>
        public static string Company { get; private set; }

        /// <summary>Gets the entry assembly product.</summary>
        public static string Product { get; private set; }

        /// <summary>Gets the entry assembly title.</summary>
        public static string Title { get; private set; }

        /// <summary>Gets the entry assembly description.</summary>
        public static string Description { get; private set; }

        /// <summary>
        /// Initializes host configuration.
        /// </summary>
        static HostConfiguration()
        {
            // Define default setting values
            DefaultSettings = new Dictionary<string, string>
            {
                ["Logging:IncludeScopes"] = "false",
                ["Logging:LogLevel:Default"] = "Information",
                ["Logging:Http:IsEnabled"] = "false",
                ["Logging:Database:IsEnabled"] = "false",
                ["Logging:Database:RetentionInDays"] = "0",
                ["Logging:Debug:IsEnabled"] = "true",
                ["Logging:Console:IsEnabled"] = "true",
                ["Logging:Interactive:IsEnabled"] = "false",
                ["Logging:File:IsEnabled"] = "true"
            };

            // Get entry assembly
            EntryAssembly = Assembly.GetEntryAssembly();
            EntryAssemblyName = EntryAssembly.GetName();
            // An assembly without a version falls back to new Version(), so App:Version and the
            // "{version}" text below become "0.0".
            EntryAssemblyVersion = EntryAssemblyName.Version ?? new Version();
            // Location is empty when the assembly has no file on disk, such as in a single-file
            // bundle; then the path of the process's main module is used instead.
            string entryAssemblyLocation = Assembly.GetEntryAssembly().Location;
            if (string.IsNullOrEmpty(entryAssemblyLocation))
                entryAssemblyLocation = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            EntryAssemblyFilePath = Path.GetFullPath(entryAssemblyLocation).MakeValidFilePath('_');
            // For a full path ending in "Tool.exe" the extension is dropped, giving "Tool", which
            // is also used as the log file name.
            EntryAssemblyFileName = Path.GetFileNameWithoutExtension(EntryAssemblyFilePath).MakeValidFileName('_');

            // Define default settings
            Company = EntryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            // The properties keep the raw attribute values, which are null when an attribute is
            // absent; fallbacks are applied only to the locals below.
            Product = EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            Title = EntryAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            Description = EntryAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
            string company = Company ?? "";
            string product = Product ?? (EntryAssemblyName.Name ?? "");
            string title = (Title ?? product + " v{version}").Replace("{version}", EntryAssemblyVersion.ToString());
            string description = (Description ?? product + " v{version}").Replace("{version}", EntryAssemblyVersion.ToString());
            // When the variable is unset, App:Environment is stored as null.
            string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            var applicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company.MakeValidFilePath('_'), product.MakeValidFilePath('_'));
            var loggingPath = Path.Combine(applicationPath, "Logging");
            DefaultSettings["Logging:Path"] = loggingPath;
            DefaultSettings["Logging:File:Path"] = loggingPath;
            DefaultSettings["Logging:File:Filename"] = EntryAssemblyFileName;
            DefaultSettings["App:FilePath"] = EntryAssemblyFilePath;
            DefaultSettings["App:FileName"] = EntryAssemblyFileName;
            DefaultSettings["App:Version"] = EntryAssemblyVersion.ToString();
            DefaultSettings["App:Environment"] = environment;
            // Both directories are the working directory at the time this constructor runs, not
            // the executable's folder.
            DefaultSettings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            DefaultSettings["App:ContentDirectory"] = Directory.GetCurrentDirectory();
            DefaultSettings["App:LocalDataPath"] = applicationPath;
            DefaultSettings["App:Name"] = EntryAssemblyName.Name;
            DefaultSettings["App:CompanyName"] = company;
            DefaultSettings["App:ProductName"] = product;
            DefaultSettings["App:ServiceDescription"] = description;
            DefaultSettings["App:ServiceDisplayName"] = title;
        }

        /// <summary>Adds a configuration.</summary>
        public static IHostBuilder AddConfiguration(this IHostBuilder builder, string[] arguments = null) => builder.ConfigureAppConfiguration(config => config.InitConfiguration(arguments));

        /// <summary>Initializes a configuration.</summary>
        public static IConfigurationBuilder InitConfiguration(this IConfigurationBuilder builder, string[] arguments = null)
        {
            // When this is unset, the file name on the second JSON line becomes
            // "appsettings..json"; that file is optional, so it is skipped when missing.
            string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            // Removing the existing sources makes the order below the whole precedence chain, with
            // later sources overriding earlier ones.
            builder.Sources.Clear();
            builder.AddInMemoryCollection(DefaultSettings);
            // Both JSON files are optional and reload when they change on disk.
            builder.AddJsonFile("appsettings.json".MakeValidFilePath('_'), true, true);
            builder.AddJsonFile("appsettings." + environment + ".json", true, true);
            builder.AddUserSecrets(Assembly.GetEntryAssembly());
            builder.AddEnvironmentVariables();
            if (arguments != null)
            {
                // Arguments starting with "-" or "/" are dropped, so with "App:Name=X" and
                // "--verbose" only "App:Name=X" reaches the command-line source, which has the
                // highest precedence.
                builder.AddCommandLine(arguments.Where(argument => !argument.StartsWith("-") && !argument.StartsWith("/")).ToArray());
            }
            // The same builder is returned so callers can chain further sources, and these
            // override all the sources above.
            return builder;
        }
    }
}
