/*
 * Gathers facts about the running program once, in the static constructor, and turns them into a
 * flat dictionary of configuration keys: logging defaults plus App:* entries for assembly
 * identity, version, folders, environment, machine and OS platform. Names and folders come from
 * the entry assembly's Company, Product, Title and Description attributes, falling back to the
 * assembly name. CreateBuilder starts a HostBuilder that carries the raw arguments in its
 * Properties. It may also overwrite App:ContentDirectory in the same static dictionary, so every
 * later reader sees that value.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Platform.Hosting
{
    [Obsolete("Use PlatformHost")]
    public static class Host
    {
        /// <summary>
        /// Process-wide and mutable. It is filled by the static constructor and written again by
        /// CreateBuilder, so every reader shares one copy of the keys.
        /// </summary>
        public static Dictionary<string, string> DefaultSettings { get; }
        public static Assembly? EntryAssembly { get; private set; }
        public static AssemblyName? EntryAssemblyName { get; private set; }
        public static Version? EntryAssemblyVersion { get; private set; }
        public static string? EntryAssemblyFilePath { get; private set; }
        public static string? EntryAssemblyFileName { get; private set; }

        public static string? Company { get; private set; }
        public static string? Product { get; private set; }
        public static string? Title { get; private set; }
        public static string? Description { get; private set; }
        /// <summary>
        /// Runs once, before the first access to any Host member. Later steps read properties set
        /// earlier, so the order inside matters: assembly identity first, then names, then paths.
        /// </summary>
        static Host()
        {
            DefaultSettings = new()
            {
                { "Logging:IncludeScopes", "false" },
                { "Logging:LogLevel:Default", "Information" },
                { "Logging:Http:IsEnabled", "false" },
                { "Logging:Database:IsEnabled", "false" },
                { "Logging:Database:RetentionInDays", "0" },
                { "Logging:Debug:IsEnabled", "true" },
                { "Logging:Console:IsEnabled", "true" },
                { "Logging:Interactive:IsEnabled", "false" },
                { "Logging:File:IsEnabled", "true" },
            };
            EntryAssembly = Assembly.GetEntryAssembly();
            EntryAssemblyName = EntryAssembly!.GetName()!;
            // An assembly without a version yields 0.0, so the later ToString calls and {version}
            // substitutions never see null.
            EntryAssemblyVersion = EntryAssemblyName.Version ?? new Version();
            var entryAssemblyLocation = Assembly.GetEntryAssembly()!.Location;
            // Assembly.Location is empty for apps published as a single file, so the path of the
            // process's main module is used instead.
            if (string.IsNullOrEmpty(entryAssemblyLocation))
                entryAssemblyLocation = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
            EntryAssemblyFilePath = Path.GetFullPath(entryAssemblyLocation).MakeValidFilePath();
            EntryAssemblyFileName = Path.GetFileNameWithoutExtension(EntryAssemblyFilePath).MakeValidFileName();

            Company = Host.EntryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            Product = Host.EntryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            Title = Host.EntryAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            Description = Host.EntryAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

            var company = Company ?? "";
            // Product falls back to the assembly's simple name, so folder paths and display names
            // still get a segment when the attribute is absent.
            var product = Product ?? EntryAssemblyName.Name ?? "";
            var serviceName = EntryAssemblyName.Name!;
            var serviceDisplayName = (Title ?? product + " v{version}").Replace("{version}", EntryAssemblyVersion.ToString());
            var serviceDescription = (Description ?? product + " v{version}").Replace("{version}", EntryAssemblyVersion.ToString());

            var env = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")!;
            var hostName = System.Environment.GetEnvironmentVariable("COMPUTERNAME")!;
            // Each folder is a system folder with company and product appended, for example
            // LocalApplicationData\Company\Product. The logging folder sits under the common
            // documents one.
            var localDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), company.MakeValidFilePath(), product.MakeValidFilePath());
            var sharedDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), company.MakeValidFilePath(), product.MakeValidFilePath());
            var personalDocuments = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), company.MakeValidFilePath(), product.MakeValidFilePath());
            var commonDocuments = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), company.MakeValidFilePath(), product.MakeValidFilePath());
            var loggingPath = Path.Combine(commonDocuments, "Logging");

            DefaultSettings["Logging:Path"] = loggingPath;
            DefaultSettings!["Logging:File:Path"] = loggingPath;
            DefaultSettings!["App:FilePath"] = EntryAssemblyFilePath!;
            DefaultSettings!["App:FileName"] = EntryAssemblyFileName!;
            DefaultSettings!["App:Version"] = EntryAssemblyVersion.ToString();
            DefaultSettings!["App:Environment"] = env;
            DefaultSettings!["App:EnvironmentName"] = env;
            DefaultSettings!["App:ComputerName"] = hostName;
            DefaultSettings!["App:LocalDataPath"] = localDataPath;
            DefaultSettings!["App:SharedDataPath"] = sharedDataPath;
            DefaultSettings!["App:PersonalDocuments"] = personalDocuments;
            DefaultSettings!["App:CommonDocuments"] = commonDocuments;
            DefaultSettings!["App:Name"] = serviceName;
            DefaultSettings!["App:CompanyName"] = company;
            DefaultSettings!["App:ProductName"] = product;
            DefaultSettings!["App:ServiceDescription"] = serviceDescription;
            DefaultSettings!["App:ServiceDisplayName"] = serviceDisplayName;
            DefaultSettings!["App:ServiceName"] = serviceName;
            DefaultSettings!["App:HostName"] = hostName;

            var executable = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            var executableDirectory = Path.GetDirectoryName(executable);
            // Redirected standard input is taken to mean the program runs as a service. That flag
            // picks the content directory below and is also exposed as App:IsService.
            var isService = System.Console.IsInputRedirected;

            DefaultSettings["App:ApplicationExecutable"] = executable;
            DefaultSettings["App:ApplicationDirectory"] = executableDirectory;
            DefaultSettings["App:StartupDirectory"] = Directory.GetCurrentDirectory();
            // A service uses the executable's folder, since its working directory need not be the
            // install folder. Interactive runs use the current directory.
            DefaultSettings["App:ContentDirectory"] = isService ? executableDirectory! : Directory.GetCurrentDirectory();
            DefaultSettings["App:IsService"] = isService ? "true" : "false";
            // App:OSPlatform is set only on Linux or Windows; on any other system the key is
            // absent.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {

                DefaultSettings["App:OSPlatform"] = "Linux";
            }

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                DefaultSettings["App:OSPlatform"] = "Windows";
            }

        }

        /// <summary>
        /// Returns a bare HostBuilder whose only setup is Properties["Arguments"] holding the raw
        /// arguments.
        /// </summary>
        public static IHostBuilder CreateBuilder(params string[] arguments)
        {
            var builder = new HostBuilder();
            builder.Properties["Arguments"] = arguments;

            // Prefixes are checked in this order and each match overwrites the previous one, so
            // when several are given the last prefix in this list wins. Within one prefix only the
            // first matching argument counts. Example: -c=D:\Site sets App:ContentDirectory to
            // D:\Site.
            foreach (var contentArgument in new[] { "-ContentRoot=", "-ContentDirectory=", "-c=" })
            {
                var contentDirectoryArgument = arguments?.FirstOrDefault(a => a.StartsWith(contentArgument));
                if(contentDirectoryArgument != null)
                {
                    DefaultSettings!["App:ContentDirectory"] = contentDirectoryArgument!.Substring(contentArgument.Length);
                }
            }
            return builder;
        }


    }
}
