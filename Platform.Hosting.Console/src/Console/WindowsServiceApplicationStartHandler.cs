using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.DependencyInjection;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

namespace Platform.Hosting.Console
{
    /// <summary>
    /// An injectible application start handler that allows the application to be started as a windows service.
    /// </summary>
    [Singleton(typeof(IApplicationStartHandler))]
    public class WindowsServiceApplicationStartHandler : IApplicationStartHandler
    {
        /// <summary>
        /// The command line argument that will cause the application to be installed as a service and started.
        /// </summary>
        private const string RegisterServiceFlag = "-register";

        /// <summary>
        /// The command line argument that will cause the windows service to be removed.
        /// </summary>
        private const string UnregisterServiceFlag = "-unregister";

        /// <summary>
        /// The command line argument that will cause the windows service to be started.
        /// </summary>
        private const string StartServiceFlag = "-start";

        /// <summary>
        /// The command line argument that will cause the windows service to be stopped.
        /// </summary>
        private const string StopServiceFlag = "-stop";

        /// <summary>
        /// The command line argument that makes the host wait for a debugger to attach.
        /// </summary>
        private const string DebugFlag = "-debug";


        /// <summary>
        /// The command line argument that will cause the windows service help text to be displayed.
        /// </summary>
        private const string HelpFlag = "-help";


        /// <summary>
        /// Starts the host
        /// </summary>
        /// <param name="host">The host to start.</param>
        /// <param name="cancellationToken">The cancellation token to use to trigger cancellation</param>
        public async Task<ApplicationStartResult> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            try
            {
                // Forces an asynchronous continuation before the synchronous work below, so the
                // caller gets a Task back at once.
                await Task.Delay(1);
                var args = Environment.GetCommandLineArgs();
                var configuration = host.Services.GetService<IConfiguration>();
                // The feature is on unless App:AllowWindowsService is set to false, so every flag
                // is ignored when it is off.
                if (!configuration.GetValue<bool>("App:AllowWindowsService", true))
                {
                    // Skip!
                    return ApplicationStartResult.SkipNone;
                }

                // Run the command
                if (args.Contains(HelpFlag))
                {
                    // Help is checked first and returns SkipNone, so the host keeps starting after
                    // printing. Every other flag returns SkipAll.
                    RunDisplayHelp(args, configuration);
                    return ApplicationStartResult.SkipNone;
                }
                // Only the first matching flag runs, in the order help, unregister, register,
                // stop, start. For example, "-register -start" only registers.
                if (args.Contains(UnregisterServiceFlag))
                {
                    RunUnregisterService(args, configuration);
                    return ApplicationStartResult.SkipAll;
                }
                // The Run methods catch their own errors, print them and set a nonzero exit code;
                // a failed service operation still returns SkipAll.
                if (args.Contains(RegisterServiceFlag))
                {
                    RunRegisterService(args, configuration);
                    return ApplicationStartResult.SkipAll;
                }
                if (args.Contains(StopServiceFlag))
                {
                    RunStopService(args, configuration);
                    return ApplicationStartResult.SkipAll;
                }
                if (args.Contains(StartServiceFlag))
                {
                    RunStartService(args, configuration);
                    return ApplicationStartResult.SkipAll;
                }
                // With no known flag, the other start handlers decide how the application runs.
                return ApplicationStartResult.SkipNone;
            }
            catch(OperationCanceledException)
            {
                // Cancellation counts as a normal shutdown rather than a failure.
                Environment.ExitCode = 0;
                return ApplicationStartResult.SkipAll;
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("Windows Service Application Start Handler failed");
                System.Console.Write(exception.ToText());
                // A nonzero exit code marks the failure for scripts that run the registration.
                Environment.ExitCode = -1;
                return ApplicationStartResult.SkipAll;
            }
        }


        /// <summary>
        /// Escapes the command line argument
        /// </summary>
        /// <param name="arg">The argument to be escaped</param>
        /// <returns>The escaped argument</returns>
        private static string EscapeCommandLineArgument(string arg)
        {
            // Doubles any backslashes that sit right before a double quote and then escapes the
            // quote, so the Windows argument parser reads it back as a literal quote. Example:
            // a\"b becomes a\\\"b.
            arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");
            // Wraps the argument in quotes and doubles trailing backslashes so that they don't
            // escape the closing quote. Example: C:\dir\ becomes "C:\dir\\". An empty argument
            // becomes "".
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }


        /// <summary>
        /// Registers and starts this application as a windows service.
        /// </summary>
        /// <param name="args">The command line arguments</param>
        private static void RunRegisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                // Reads the process arguments again rather than using args, drops the service
                // command and debug flags, and keeps every other flag so the service runs with the
                // same options.
                var parameter = Environment.GetCommandLineArgs().Where(arg => arg != RegisterServiceFlag && arg != UnregisterServiceFlag && arg != StartServiceFlag && arg != StopServiceFlag && arg != DebugFlag).Select(EscapeCommandLineArgument).ToList();
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                // Under dotnet.exe the first argument is the entry assembly that must follow the
                // host on the service command line. In an apphost the first argument is the
                // executable, which exe already supplies.
                if (!exe.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                {
                    parameter.RemoveAt(0);
                }

                // A missing setting gives an empty name, which is passed on to the service manager
                // unchanged.
                var serviceName = configuration.GetValue("App:OSServiceName", "");
                var serviceDisplayName = configuration.GetValue("App:OSServiceDisplayName", "");
                var serviceDescription = configuration.GetValue("App:OSServiceDescription", "");
                // The executable path goes first and is quoted the same way, so a path with spaces
                // stays one token.
                var cmdline = $"{EscapeCommandLineArgument(exe)} {string.Join(" ", parameter)}";
                var serviceManager = new WindowsService.Win32ServiceManager();
                // Runs as LocalSystem. From the console message, the two true flags stand for
                // registering and starting in one call.
                serviceManager.CreateOrUpdateService(serviceName, serviceDisplayName, serviceDescription, cmdline, WindowsService.Win32ServiceCredentials.LocalSystem, true, true, WindowsService.ErrorSeverity.Normal);
                System.Console.WriteLine($"Successfully registered and started service \"{serviceName}\" (\"{serviceDisplayName}\")");
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("Failed to register service");
                System.Console.WriteLine(exception.ToText());
                Environment.ExitCode = -1;
            }
        }


        /// <summary>
        /// Unregisters the windows service
        /// </summary>
        /// <param name="args">The command line arguments</param>
        private static void RunUnregisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                var name = configuration.GetValue("App:OSServiceName", "");
                var displayName = configuration.GetValue("App:OSServiceDisplayName", "");
                var description = configuration.GetValue("App:OSServiceDescription", "");
                var serviceManager = new WindowsService.Win32ServiceManager();
                serviceManager.DeleteService(name);
                System.Console.WriteLine($"Successfully unregistered service \"{name}\" (\"{displayName}\")");
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("Failed to unregister service");
                System.Console.WriteLine(exception.ToText());
                Environment.ExitCode = -1;
            }
        }


        /// <summary>
        /// Starts the windows service
        /// </summary>
        /// <param name="args">The command line arguments</param>
        private static void RunStartService(string[] args, IConfiguration configuration)
        {
            try
            {
                var name = configuration.GetValue("App:OSServiceName", "");
                var displayName = configuration.GetValue("App:OSServiceDisplayName", "");
                var description = configuration.GetValue("App:OSServiceDescription", "");
                var serviceManager = new WindowsService.Win32ServiceManager();
                serviceManager.StartService(name);
                System.Console.WriteLine($"Successfully started service \"{name}\" (\"{displayName}\")");
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("Failed to start service");
                System.Console.WriteLine(exception.ToText());
                Environment.ExitCode = -1;
            }
        }


        /// <summary>
        /// Stops the windows service
        /// </summary>
        /// <param name="args">The command line arguments</param>
        private static void RunStopService(string[] args, IConfiguration configuration)
        {
            try
            {
                var name = configuration.GetValue("App:OSServiceName", "");
                var displayName = configuration.GetValue("App:OSServiceDisplayName", "");
                var description = configuration.GetValue("App:OSServiceDescription", "");
                var serviceManager = new WindowsService.Win32ServiceManager();
                serviceManager.StopService(name);
                System.Console.WriteLine($"Successfully stopped service \"{name}\" (\"{displayName}\")");
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("Failed to stop service");
                System.Console.WriteLine(exception.ToText());
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Displays the windows service help text
        /// </summary>
        /// <param name="args">The command line arguments</param>
        private static void RunDisplayHelp(string[] args, IConfiguration configuration)
        {
            var name = configuration.GetValue("App:OSServiceName", "");
            var displayName = configuration.GetValue("App:OSServiceDisplayName", "");
            var description = configuration.GetValue("App:OSServiceDescription", "");
            System.Console.WriteLine("Windows service registration");
            // Only -register shows the configured names, because the other commands act on the
            // service name alone.
            System.Console.WriteLine($"  -register         Registers and starts this program as a windows service named {name} \"{displayName}\"");
            System.Console.WriteLine("  -unregister        Removes the windows service");
            System.Console.WriteLine("  -start             Start the windows service");
            System.Console.WriteLine("  -stop              Stop the windows service");
            System.Console.WriteLine();
        }
    }
}
