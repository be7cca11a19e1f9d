/*
 * Runs a host as a console program or Windows service and turns command-line flags into actions.
 * RunAsync logs the arguments and, for -elevate, relaunches elevated before anything is built.
 * Otherwise it builds the host and handles -help and the service flags, which register, remove,
 * start or stop a Windows service named from the App configuration section. When any service flag
 * was handled it returns without running the host; otherwise it places the console window,
 * optionally waits for a debugger, runs the host and, if HostExit asked for a restart, starts a
 * new copy of the program. Relaunches and the service command line share one argument-escaping
 * routine.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Platform.Logging;
using Platform.WindowsService;
using System.Runtime.InteropServices;

namespace Platform.Hosting
{
    public static class HostRunner
    {
        /// <summary>
        /// Native calls used only by SetWindowPosition to move or size the console window.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        const int SWP_NOSIZE = 0x0001;


        /// <summary>
        /// These flags are matched exactly and case-sensitively with Contains. The exception is
        /// -position, which is lowercased before comparing.
        /// </summary>
        private const string RegisterServiceFlag = "-register";
        private const string UnregisterServiceFlag = "-unregister";
        private const string StartServiceFlag = "-start";
        private const string StopServiceFlag = "-stop";
        private const string HelpFlag = "-help";
        private const string ElevateFlag = "-elevate";
        private const string DebugFlag = "-debug";
        private const string PositionFlag = "-position";

        [Obsolete("Use RunAsync")]
        public static async Task RunForArgumentsAsync(this IHostBuilder builder, CancellationToken cancellationToken)
            => await RunAsync(builder, cancellationToken);

        public static async Task RunAsync(this IHostBuilder builder, CancellationToken cancellationToken)
        {
            // Set colors
            System.Console.BackgroundColor = ConsoleColor.Black;
            System.Console.ForegroundColor = ConsoleColor.White;

            // HostBuilder will initialize configuration and logging configurations 

            var arguments = builder.Properties["Arguments"] as string[] ?? Array.Empty<string>();

            WriteSimpleLog();
            if(arguments.Any())
            {
                WriteSimpleLog("Hostrunner starting with arguments:");
                foreach (var argument in arguments)
                {
                    WriteSimpleLog(argument);
                }
            }
            else
            {
                WriteSimpleLog("Hostrunner starting without arguments");
            }
            WriteSimpleLog();

            // Handled before the host is built: the program starts itself again with the runas
            // verb, and this process ends without running a host.
            if (arguments.Contains(ElevateFlag))
            {
                RunElevated(arguments);
                return;
            }

            try
            {
                // Build host
                var host = BuildHostPlatform(builder);
                var logger = host.Services.GetService<ILoggerFactory>()!.CreateLogger("HostRunner");
                var configuration = host.Services.GetService<IConfiguration>()!;

                var consumed = false;
                // Help is printed but does not count as consumed, so without a service flag the
                // host still runs afterwards.
                if (arguments.Contains(HelpFlag))
                {
                    RunDisplayHelp(arguments, configuration);
                }
                // Service flags run in this fixed order whatever their order on the command line,
                // so -register -unregister first deletes and then re-creates the service. Each
                // handler catches its own errors and sets ExitCode -1.
                if (arguments.Contains(UnregisterServiceFlag))
                {
                    RunUnregisterService(arguments, configuration);
                    consumed = true;
                }
                if (arguments.Contains(RegisterServiceFlag))
                {
                    RunRegisterService(arguments, configuration);
                    consumed = true;
                }
                if (arguments.Contains(StopServiceFlag))
                {
                    RunStopService(arguments, configuration);
                    consumed = true;
                }
                if (arguments.Contains(StartServiceFlag))
                {
                    RunStartService(arguments, configuration);
                    consumed = true;
                }

                if (consumed)
                {
                    return;
                }

                SetWindowPosition(arguments);

                // Polls every 10 seconds, with no upper limit, until a debugger attaches.
                // Cancelling the token ends the wait through the OperationCanceledException catch
                // below.
                if (arguments.Contains(DebugFlag))
                {
                    while (!System.Diagnostics.Debugger.IsAttached)
                    {
                        logger.Information("Hostrunner waiting for debugger to attach ...");
                        await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    }
                }

                logger.Information("Host Starting");
                await host.RunAsync(cancellationToken);

                // HostExit.Restart sets this flag only outside a service. It is read after the
                // host has fully stopped, and the new process gets the same arguments.
                if (HostExit.RestartRequested)
                {
                    logger.Information("Host Restart");
                    RunAgain(arguments);
                }
                else
                {
                    logger.Information("Host Stopped");
                }
            }
            catch (System.OperationCanceledException)
            {

            }
            catch (Exception exception)
            {
                // Reached for build failures, unparsable -position values and errors thrown by the
                // host. Cancellation is caught above and ends quietly without changing the exit
                // code.
                WriteSimpleLog("HostRunner failed to start, " + exception.Message);
                WriteSimpleLog(exception.ToText());
                Environment.ExitCode = -1;
            }

        }

        /// <summary>
        /// Writes to both the console and SimpleLogger; with no text it writes an empty line used
        /// as a separator.
        /// </summary>
        private static void WriteSimpleLog(string text="")
        {
            System.Console.WriteLine(text);
            SimpleLogger.WriteLine(text);
        }

        private static void SetWindowPosition(string[] arguments)
        {
            int[]? position = null;
            // Looks at each argument that follows -position, and if the flag appears more than
            // once the last value wins. Example: -position 100;200 yields [100, 200].
            for (var i = 1; i < arguments.Length; i++)
            {
                if (arguments[i - 1].ToLower() == PositionFlag)
                {
                    // int.Parse throws on a non-numeric part, which RunAsync then reports as a
                    // startup failure.
                    position = arguments[i].Split(';').Select(value => int.Parse(value)).ToArray();
                }
            }
            if (position != null)
            {
                var window = GetConsoleWindow();

                // Two values move the window and keep its size via SWP_NOSIZE, and four values
                // also set width and height. Any other count leaves the window as it is.
                if (position.Length == 2)
                {
                    SetWindowPos(window, 0, position[0], position[1], 0, 0, SWP_NOSIZE);
                }

                if (position.Length == 4)
                {
                    SetWindowPos(window, 0, position[0], position[1], position[2], position[3], 0);
                }
            }
        }

        /// <summary>
        /// Wraps BuildPlatform so that a build failure reaches SimpleLogger before being rethrown
        /// with its stack intact.
        /// </summary>
        public static IHost BuildHostPlatform(this IHostBuilder builder)
        {
            try
            {
                return builder.BuildPlatform();
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to build host (HostRunner): " + exception.Message + "\r\n" + exception.ToText());
                throw;
            }
        }

        /// <summary>
        /// Only sets the process exit code to 1; it stops nothing itself.
        /// </summary>
        public static void RestartService()
        {
            Environment.ExitCode = 1;
        }

        /// <summary>
        /// Starts a new copy of this program with the same arguments minus -elevate. Returns 0 on
        /// success or on a cancelled launch, and -1 when starting fails.
        /// </summary>
        public static int RunAgain(string[] args)
        {
            // For .Net Core, running "dotnet application.dll" sets the entry assembly to "dotnet.exe", and GetProcessName returns "dotnet" instead of anything we can plausibly use, so there is special case code here
            // https://github.com/dotnet/coreclr/issues/10241
            // https://github.com/dotnet/cli/issues/9542
            // https://developercommunity.visualstudio.com/t/process-exe-in-net-core-projects-starts-res/1402135
            var executable = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
            if (executable.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                // When started as dotnet app.dll, the first argument is the .dll, so swapping its
                // last three characters targets the executable beside it. Example: C:\App\Svc.dll
                // becomes C:\App\Svc.exe.
                executable = executable.Substring(0, executable.Length - 3) + "exe";
            }

            System.Console.WriteLine("Restarting application");
            System.Console.WriteLine(executable);
            System.Console.WriteLine();

            // Each argument is quoted and escaped, so values with spaces or quotes arrive in the
            // new process as single arguments.
            var startInfo = new ProcessStartInfo(executable)
            {
                Arguments = string.Join(" ", args.Where(a => a != ElevateFlag).Select(EscapeCommandLineArgument)),
                UseShellExecute = true
            };

            try
            {
                Process.Start(startInfo);
                System.Console.WriteLine("Restarted application");
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223 /*ERROR_CANCELLED*/)
            {
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to start again: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to start again:");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same as RunAgain but launches through the shell with the runas verb, which requests
        /// administrator rights. -elevate is dropped so the elevated copy does not relaunch again.
        /// </summary>
        public static int RunElevated(string[] args)
        {
            // For .Net Core, running "dotnet application.dll" sets the entry assembly to "dotnet.exe", and GetProcessName returns "dotnet" instead of anything we can plausibly use, so there is special case code here
            // https://github.com/dotnet/coreclr/issues/10241
            // https://github.com/dotnet/cli/issues/9542
            // https://developercommunity.visualstudio.com/t/process-exe-in-net-core-projects-starts-res/1402135
            var executable = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
            if (executable.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                executable = executable.Substring(0, executable.Length - 3) + "exe";
            }

            System.Console.WriteLine("Starting application elevated:");
            System.Console.WriteLine(executable);
            System.Console.WriteLine();

            // UseShellExecute must be true for the Verb to take effect.
            var startInfo = new ProcessStartInfo(executable)
            {
                Arguments = string.Join(" ", args.Where(a => a != ElevateFlag).Select(EscapeCommandLineArgument)),
                UseShellExecute = true,
                Verb = "runas"
            };

            // A cancelled launch, such as a declined elevation prompt, raises error 1223; it is
            // ignored and the method returns 0.
            try
            {
                Process.Start(startInfo);
                System.Console.WriteLine("Started application elevated");
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223 /*ERROR_CANCELLED*/)
            {
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to start elevated: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to start elevated:");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line parsing rules so that the receiving
        /// program splits it back into the same string. Backslashes are doubled only where they
        /// precede a quote or the closing quote.
        /// </summary>
        private static string EscapeCommandLineArgument(string arg)
        {
            // "\"" => "\\\""
            arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");

            // "c:\" => "c:\\"
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            // Example: C:\My Dir\ becomes "C:\My Dir\\", and a"b becomes "a\"b".
            return arg;
        }

        /// <summary>
        /// Creates or updates a service that runs this executable as LocalSystem. Its name, display
        /// name and description come from the App section bound to PlatformOptions, and any failure
        /// is printed and sets ExitCode -1.
        /// </summary>
        public static void RunRegisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                // Uses the process's own command line rather than args so the service gets the
                // same arguments, minus the service-management and debug flags.
                var serviceArgs = Environment.GetCommandLineArgs().Where(arg => arg != RegisterServiceFlag && arg != UnregisterServiceFlag && arg != StartServiceFlag && arg != StopServiceFlag && arg != DebugFlag).Select(EscapeCommandLineArgument).ToList();
                // This has special handling for where we're running a .dll and "dotnet.exe" is the .MainModule
                var executable = Process.GetCurrentProcess().MainModule.FileName;
                // Environment.GetCommandLineArgs begins with the program path. For a native
                // executable that entry is dropped, because the executable is written in front
                // below. Under dotnet.exe it is kept, so the service command line becomes
                // dotnet.exe followed by the .dll path and the arguments.
                if (!executable.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                {
                    serviceArgs.RemoveAt(0); // first argument is always the executable path
                }

                var options=configuration.GetSection("App").Get<PlatformOptions>();

                // Example: C:\App\Svc.exe run with -register Mode=x gives the service command line
                // "C:\App\Svc.exe" "Mode=x".
                var fullPath = EscapeCommandLineArgument(executable) + " " + string.Join(" ", serviceArgs);
#pragma warning disable CA1416 // Validate platform compatibility
                var manager = new Win32ServiceManager();
                manager.CreateOrUpdateService(
                    options!.OSServiceName!,
                    options!.OSServiceDisplayName!,
                    options!.OSServiceDescription!,
                    fullPath,
                    Win32ServiceCredentials.LocalSystem,
                    true, // boot
                    true, // start
                    ErrorSeverity.Normal
                );
#pragma warning restore CA1416 // Validate platform compatibility
                System.Console.WriteLine("Successfully registered and started service \"" + options!.OSServiceName + "\" (\"" + options!.OSServiceDisplayName + "\")");
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to register service: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to register service");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Deletes the service named by App OSServiceName; errors are printed and set ExitCode -1.
        /// </summary>
        public static void RunUnregisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options = configuration.GetSection("App").Get<PlatformOptions>();
#pragma warning disable CA1416 // Validate platform compatibility
                var manager = new Win32ServiceManager();
                manager.DeleteService(options!.OSServiceName!);
#pragma warning restore CA1416 // Validate platform compatibility
                System.Console.WriteLine("Successfully unregistered service \"" + options!.OSServiceName + "\" (\"" + options!.OSServiceDisplayName + "\")");
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to unregister service: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to unregister service");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Starts the already registered service by its configured name; errors are printed and set
        /// ExitCode -1.
        /// </summary>
        public static void RunStartService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options=configuration.GetSection("App").Get<PlatformOptions>();
#pragma warning disable CA1416 // Validate platform compatibility
                new Win32ServiceManager().StartService(options!.OSServiceName!);
#pragma warning restore CA1416 // Validate platform compatibility
                System.Console.WriteLine("Successfully started service \"" + options!.OSServiceName + "\" (\"" + options!.OSServiceDisplayName + "\")");
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to start service: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to start service");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Stops the service by its configured name; errors are printed and set ExitCode -1.
        /// </summary>
        public static void RunStopService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options=configuration.GetSection("App").Get<PlatformOptions>();
#pragma warning disable CA1416 // Validate platform compatibility
                new Win32ServiceManager().StopService(options!.OSServiceName!);
#pragma warning restore CA1416 // Validate platform compatibility
                System.Console.WriteLine("Successfully stopped service \"" + options!.OSServiceName + "\" (\"" + options!.OSServiceDisplayName + "\")");
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to stop service: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to stop service");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Prints usage text with the configured service names and changes no exit code. RunAsync
        /// goes on to run the host afterwards.
        /// </summary>
        public static void RunDisplayHelp(string[] args, IConfiguration configuration)
        {
            var options=configuration.GetSection("App").Get<PlatformOptions>();

            System.Console.WriteLine(options!.OSServiceDisplayName);
            System.Console.WriteLine();
            System.Console.WriteLine("Use one of the following options:");
            System.Console.WriteLine("  -register         Registers and starts this program as a windows service named " + options!.OSServiceName + " \"" + options!.OSServiceDisplayName + "\"");
            System.Console.WriteLine("  -unregister        Removes the windows service");
            System.Console.WriteLine("  -start             Start the windows service");
            System.Console.WriteLine("  -stop              Stop the windows service");
            System.Console.WriteLine("  -help              Shows this help text");
            System.Console.WriteLine("  -elevate           Run as administartor");
            System.Console.WriteLine("  -debug             Wait 1m for debugger to attach before continuing");
            System.Console.WriteLine("  -position x;y      set window position");
            System.Console.WriteLine("  -position x;y;w;h  set window position and size");
            System.Console.WriteLine();
            return;
        }
    }
}
