/*
 * Runs a generic host from the console and handles command-line flags before the host starts.
 * RunAsync reads the arguments stored in the builder's "Arguments" property and echoes them. It
 * then does one of three things: relaunches itself elevated, runs Windows service commands
 * configured in the "App" section and exits, or positions the console window, optionally waits for
 * a debugger, and runs the host until it stops or is cancelled. When the host ends with
 * ConsoleExit.RestartRequested set, the same arguments are relaunched through RunAgain. Failures
 * go to both the console and SimpleLogger, and the command paths set Environment.ExitCode to -1.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.WindowsService;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public static class ConsoleRunner
    {
        #region

        /// <summary>
        /// These flags are matched by exact, case-sensitive equality through Contains in RunAsync.
        /// PositionFlag is the exception: the argument before its value is lowercased before the
        /// comparison.
        /// </summary>
        private const string RegisterServiceFlag = "-register";
        private const string UnregisterServiceFlag = "-unregister";
        private const string StartServiceFlag = "-start";
        private const string StopServiceFlag = "-stop";
        private const string HelpFlag = "-help";
        private const string ElevateFlag = "-elevate";
        private const string DebugFlag = "-debug";
        private const string PositionFlag = "-position";

        /// <summary>
        /// Returns the handle of the console window attached to this process, which
        /// SetWindowPosition passes to SetWindowPos.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        /// <summary>
        /// Tells SetWindowPos to keep the current size and ignore the cx and cy values.
        /// </summary>
        private const int SWP_NOSIZE = 0x0001;

        #endregion

        /// <summary>
        /// Kept only as a forwarder, so older callers get exactly the RunAsync behaviour.
        /// </summary>
        [Obsolete("Use RunAsync")]
        public static async Task RunForArgumentsAsync(this IHostBuilder builder, CancellationToken cancellationToken)
        {
            await RunAsync(builder, cancellationToken);
        }

        public static async Task RunAsync(this IHostBuilder builder, CancellationToken cancellationToken)
        {
            // Setup console
            System.Console.BackgroundColor = ConsoleColor.Black;
            System.Console.ForegroundColor = ConsoleColor.White;

            // Get the orignal arguments
            var arguments = ((string[])builder.Properties["Arguments"]) ?? Array.Empty<string>();
            // The argument list falls back to an empty array when the property holds null. The
            // echoed block is framed by blank lines in both the console and SimpleLogger.
            WriteSimpleLog();
            if (arguments.Any())
            {
                WriteSimpleLog("Hostrunner starting with arguments:");
                foreach (var argument in arguments) WriteSimpleLog(argument);
            }
            else { WriteSimpleLog("Hostrunner starting without arguments"); }
            WriteSimpleLog();

            // Elevate?
            if (arguments.Contains(ElevateFlag))
            {
                // Elevation is handled before the host is built. This process only launches an
                // elevated copy, with -elevate stripped so the copy does not relaunch again, and
                // then returns without running anything itself.
                RunElevated(arguments);
                return;
            }
            // Cancellation, from the debugger wait or from the running host, ends quietly through
            // the OperationCanceledException catch. Any other failure, including a host build
            // error, is printed and sets the exit code to -1.
            try
            {
                // Build host
                var host = BuildHostPlatform(builder);
                // The host is built even for help and service commands, because they read the
                // "App" section from its IConfiguration.
                var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("HostRunner");
                var configuration = host.Services.GetRequiredService<IConfiguration>();

                // Check which command line arguments were issued, (some will be used on host build)
                var runExit = false;
                // Help does not set runExit, so -help alone prints the text and then still starts
                // the host. Service flags always run in this fixed order, whatever their order on
                // the command line: unregister, register, stop, start. For example, "-register
                // -unregister" removes the service and then registers it again.
                if (arguments.Contains(HelpFlag)) { RunDisplayHelp(arguments, configuration); }
                if (arguments.Contains(UnregisterServiceFlag)) { RunUnregisterService(arguments, configuration); runExit = true; }
                if (arguments.Contains(RegisterServiceFlag)) { RunRegisterService(arguments, configuration); runExit = true; }
                if (arguments.Contains(StopServiceFlag)) { RunStopService(arguments, configuration); runExit = true; }
                if (arguments.Contains(StartServiceFlag)) { RunStartService(arguments, configuration); runExit = true; }
                // Any service command ends the run here, so the host is never started in the same
                // invocation.
                if (runExit) return;
                SetWindowPosition(arguments);
                // With -debug, the loop polls every 10 seconds with no upper limit until a
                // debugger attaches. Cancelling the token makes Task.Delay throw, which the catch
                // below absorbs.
                if (arguments.Contains(DebugFlag)) while (!Debugger.IsAttached) { logger.Information("Hostrunner waiting for debugger to attach ..."); await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken); }

                logger.Information("Host Starting");
                await host.RunAsync(cancellationToken);

                // RestartRequested is checked only after the host has stopped. A new process is
                // started with the same arguments, and this one then returns and ends.
                if (ConsoleExit.RestartRequested)
                {
                    logger.Information("Host Restart");
                    RunAgain(arguments);
                    return;
                }
                logger.Information("Host Stopped");
            }
            catch (OperationCanceledException)
            {
                // Suppress canceled excpetion
            }
            catch (Exception exception)
            {
                // The short message comes first, then the full text from ToText, both to the
                // console and to SimpleLogger.
                WriteSimpleLog("HostRunner failed to start, " + exception.Message);
                WriteSimpleLog(exception.ToText());
                Environment.ExitCode = -1;
            }
        }

        /// <summary>
        /// Writes each line to both the console and the SimpleLogger file. The default empty text
        /// produces a blank line in both.
        /// </summary>
        private static void WriteSimpleLog(string text = "")
        {
            System.Console.WriteLine(text);
            SimpleLogger.WriteLine(text);
        }

        /// <summary>
        /// Scans adjacent argument pairs for "-position value". The loop starts at 1, so a flag in
        /// the last position has no value and is ignored. If the flag is repeated, the last value
        /// wins.
        /// </summary>
        private static void SetWindowPosition(string[] arguments)
        {
            var pos = (int[])null;
            for (int i = 1; i < arguments.Length; i++)
                if (arguments[i - 1].ToLower() == PositionFlag)
                {
                    // Values are split on ';' and parsed with int.Parse. A non-numeric part throws
                    // FormatException, which RunAsync reports as a startup failure.
                    pos = arguments[i].Split(';').Select(i => int.Parse(i)).ToArray();
                }

            if (pos != null)
            {
                var handle = GetConsoleWindow();
                // For example, "100;200" moves the window to (100,200) and keeps its size, while
                // "0;0;800;600" also resizes it to 800x600. Any other count, such as three values,
                // leaves the window unchanged. Insert-after 0 places the window at the top of the
                // Z order.
                if (pos.Length == 2) SetWindowPos(handle, 0, pos[0], pos[1], 0, 0, SWP_NOSIZE);
                if (pos.Length == 4) SetWindowPos(handle, 0, pos[0], pos[1], pos[2], pos[3], 0);
            }
        }

        /// <summary>
        /// A build failure is logged to SimpleLogger only, then rethrown with its stack intact.
        /// RunAsync's catch writes it to the console as well.
        /// </summary>
        public static IHost BuildHostPlatform(this IHostBuilder builder)
        {
            try
            {
                return builder.Build();
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to build host (HostRunner): " + exception.Message + "\r\n" + exception.ToText());
                throw;
            }
        }

        /// <summary>
        /// Only sets the process exit code to 1, which differs from the -1 used for failures here.
        /// It does not stop the host itself.
        /// </summary>
        public static void RestartService()
        {
            Environment.ExitCode = 1;
        }

        public static int RunAgain(string[] args)
        {
            // Element 0 is the launched program path. Under dotnet it is the .dll, so it is
            // swapped for the same-named .exe beside it: "App.dll" keeps its dot after [..^3] and
            // becomes "App.exe".
            var fileName = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);

            // When running with dotnet.exe, replace the file by the executable Hostbuilder runner (so ApplicationHost will start correctly)
            if (fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)) fileName = fileName[..^3] + "exe";
            System.Console.WriteLine("Restarting application");
            System.Console.WriteLine(fileName);
            System.Console.WriteLine();
            // Arguments are re-quoted one by one so that spaces and quotes arrive in the new
            // process unchanged. -elevate is dropped.
            var info = new ProcessStartInfo(fileName)
            {
                Arguments = String.Join(" ", args.Where(a => a != ElevateFlag).Select(EscapeCommandLineArgument)),
                UseShellExecute = true
            };
            try
            {
                // Process.Start does not wait for the new process. Control returns at once so that
                // the caller's process can end.
                Process.Start(info);
                System.Console.WriteLine("Restarted application");
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Suppress user refused to elevate
            }
            catch (Exception exception)
            {
                SimpleLogger.WriteLine("Failed to start again: " + exception.Message + "\r\n" + exception.ToText());
                System.Console.WriteLine("Failed to start again:");
                System.Console.WriteLine(exception.Message);
                System.Console.WriteLine(exception.StackTrace);
                return -1;
            }
            // Returns 0 both on a successful launch and when the user declines the prompt.
            return 0;
        }

        /// <summary>
        /// Same relaunch as RunAgain, but the "runas" verb makes Windows start the copy with
        /// administrator rights through the UAC prompt.
        /// </summary>
        public static int RunElevated(string[] args)
        {
            var fileName = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);

            // When running with dotnet.exe, replace the file by the executable Hostbuilder runner (so ApplicationHost will start correctly)
            if (fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)) fileName = fileName[..^3] + "exe";

            System.Console.WriteLine("Starting application elevated:");
            System.Console.WriteLine(fileName);
            System.Console.WriteLine();

            var info = new ProcessStartInfo(fileName)
            {
                Arguments = String.Join(" ", args.Where(a => a != ElevateFlag).Select(EscapeCommandLineArgument)),
                UseShellExecute = true,
                Verb = "runas"
            };
            try
            {
                Process.Start(info);
                System.Console.WriteLine("Started application elevated");
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Suppress user refused to elevate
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
        /// Quotes an argument by the Windows command-line parsing rules. Backslashes in front of a
        /// quote are doubled and the quote itself is escaped. Trailing backslashes are doubled
        /// because they end up in front of the closing quote. For example, a"b becomes "a\"b",
        /// C:\dir\ becomes "C:\dir\\", and an empty string becomes "", so it still counts as one
        /// argument.
        /// </summary>
        private static string EscapeCommandLineArgument(string arg)
        {
            // Escape the double-quotes and convert to windows double-double quotes
            arg = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            // Add the quotes after the last backslashes
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }

        public static void RunRegisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                // Rebuilds the service command line from the raw process arguments rather than the
                // host's Arguments property. The service command and debug flags are removed so
                // the service does not run them again at every start. Each argument is quoted so
                // that paths with spaces survive.
                var commandLineArguments = Environment.GetCommandLineArgs().Where(arg => arg != RegisterServiceFlag && arg != UnregisterServiceFlag && arg != StartServiceFlag && arg != StopServiceFlag && arg != DebugFlag).Select<string, string>(EscapeCommandLineArgument)
                  .ToList();
                // This is the real executable file, which is dotnet.exe when hosted by dotnet. In
                // that case element 0 of the arguments, the .dll path, is kept as dotnet's first
                // argument.
                var processName = Process.GetCurrentProcess().MainModule?.FileName;
                if (processName == null) throw new NullReferenceException("Cannot register service. There is no known main module filename");
                // Unless hosted by dotnet.exe, position 0 holds the executable itself
                if (!processName.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase)) commandLineArguments.RemoveAt(0);
                // If the "App" section is missing, Get returns null and the next option access
                // throws. The catch below then reports the failure and sets the exit code to -1.
                var options = configuration.GetSection("App").Get<PlatformOptions>();
                // For example, App.exe -register --urls x produces the service command line
                // "C:\...\App.exe" "--urls" "x".
                var commandLine = EscapeCommandLineArgument(processName) + " " + String.Join(" ", commandLineArguments);
                var manager = new Win32ServiceManager();
                // The service runs as LocalSystem, starts automatically at boot and is started
                // immediately. Its name, display name and description come from the "App" options.
                manager.CreateOrUpdateService(options.OSServiceName, options.OSServiceDisplayName, options.OSServiceDescription, commandLine, credentials: Win32ServiceCredentials.LocalSystem, autoStart: true, startNow: true, errorSeverity: ErrorSeverity.Normal);
                System.Console.WriteLine($"Successfully registered and started service \"{options.OSServiceName}\" (\"{options.OSServiceDisplayName}\")");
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
        /// Removes the service named by App:OSServiceName. Any failure, including a missing
        /// section, is printed and sets the exit code to -1 rather than propagating to RunAsync.
        /// </summary>
        public static void RunUnregisterService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options = configuration.GetSection("App").Get<PlatformOptions>();
                var manager = new Win32ServiceManager();
                manager.DeleteService(options.OSServiceName);
                System.Console.WriteLine($"Successfully unregistered service \"{options.OSServiceName}\" (\"{options.OSServiceDisplayName}\")");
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
        /// Starts the already registered service named in the "App" options. Errors are reported
        /// the same way as in the other service commands.
        /// </summary>
        public static void RunStartService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options = configuration.GetSection("App").Get<PlatformOptions>();
                var manager = new Win32ServiceManager();
                manager.StartService(options.OSServiceName);
                System.Console.WriteLine($"Successfully started service \"{options.OSServiceName}\" (\"{options.OSServiceDisplayName}\")");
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
        /// Stops the service named in the "App" options. A failure sets the exit code to -1, but
        /// RunAsync still exits without starting the host.
        /// </summary>
        public static void RunStopService(string[] args, IConfiguration configuration)
        {
            try
            {
                var options = configuration.GetSection("App").Get<PlatformOptions>();
                var manager = new Win32ServiceManager();
                manager.StopService(options.OSServiceName);
                System.Console.WriteLine($"Successfully stopped service \"{options.OSServiceName}\" (\"{options.OSServiceDisplayName}\")");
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
        /// Has no exception handling of its own. A missing "App" section throws into RunAsync's
        /// catch and stops the run before the host starts.
        /// </summary>
        public static void RunDisplayHelp(string[] args, IConfiguration configuration)
        {
            var options = configuration.GetSection("App").Get<PlatformOptions>();
            System.Console.WriteLine(options.OSServiceDisplayName);
            System.Console.WriteLine();
            System.Console.WriteLine("Use one of the following options:");
            System.Console.WriteLine($"  -register         Registers and starts this program as a windows service named {options.OSServiceName} \"{options.OSServiceDisplayName}\"");
            System.Console.WriteLine("  -unregister        Removes the windows service");
            System.Console.WriteLine("  -start             Start the windows service");
            System.Console.WriteLine("  -stop              Stop the windows service");
            System.Console.WriteLine("  -help              Shows this help text");
            System.Console.WriteLine("  -elevate           Run as administartor");
            System.Console.WriteLine("  -debug             Wait 1m for debugger to attach before continuing");
            System.Console.WriteLine("  -position x;y      set window position");
            System.Console.WriteLine("  -position x;y;w;h  set window position and size");
            System.Console.WriteLine();
        }
    }
}
