/*
 * Turns a module host into a command-line program that either runs it in the console or manages it
 * as a Windows service. RunAsync reads the host's arguments and records the -silent and -autoexit
 * options. It then runs one action, chosen by the first matching flag in a fixed order, and falls
 * back to interactive mode. Interactive mode starts the host and polls the keyboard until the user
 * or a finished background task ends it, then stops the host while showing progress. In service
 * mode the service manager drives the host through the IWin32Service StartAsync and StopAsync
 * members, and the isStarted field tells a background task that ended on its own apart from a
 * requested stop.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.WindowsService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    public class ModuleRunner : IWin32Service
    {
        /// <summary>
        /// Flags are matched by exact, case-sensitive equality with whole arguments, so -Service or
        /// /service is not recognised.
        /// </summary>
        private const string RunAsServiceFlag = "-service";
        private const string RegisterServiceFlag = "-register";
        private const string UnregisterServiceFlag = "-unregister";
        private const string StartServiceFlag = "-start";
        private const string StopServiceFlag = "-stop";
        private const string HelpFlag = "-help";
        private const string SilentFlag = "-silent";
        private const string ElevateFlag = "-elevate";
        private const string AutoExitFlag = "-autoexit";
        private const string DebugFlag = "-debug";

        private ILogger Logger;
        private ModuleHost _Host;
        /// <summary>
        /// Set by -silent; it only suppresses the console error report in RunAsync.
        /// </summary>
        private bool IsSilent;
        /// <summary>
        /// Set by -autoexit; it lets RunInteractive end once the host's background task has
        /// completed.
        /// </summary>
        private bool IsAutoExit;
        /// <summary>
        /// Shared with the continuation registered in StartAsync. StopAsync clears it before
        /// stopping the host, so a requested stop is not reported back as an unexpected one.
        /// </summary>
        private bool isStarted;

        public ModuleRunner(ModuleHost host)
        {
            _Host = host;
            // Logger stays null when the host has no service provider, and every use below checks
            // for that.
            Logger = host.Provider?.GetService<ILogger<ModuleRunner>>();
        }

        public string ServiceDisplayName { get; set; }
        public string ServiceDescription { get; set; }
        /// <summary>
        /// The service is registered, started, stopped and deleted under the host's name; the
        /// display name and description are set by the caller.
        /// </summary>
        public string ServiceName => _Host.Name;

        async Task IWin32Service.StartAsync(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            isStarted = true;
            await _Host.StartAsync(CancellationToken.None);
            // When the host's background work ends by itself, the service manager is told that the
            // service stopped; after StopAsync has cleared isStarted, the callback is skipped.
            _Host.BackgroundTask.ContinueWith(t =>
            {
                if (isStarted)
                {
                    serviceStoppedCallback();
                }
            });
        }

        Task IWin32Service.StopAsync()
        {
            isStarted = false;
            return _Host.StopAsync();
        }

        /// <summary>
        /// Quotes an argument for a Windows command line. Each backslash run before a double quote
        /// is doubled and the quote is escaped, so a\"b becomes a\\\"b. Trailing backslashes are
        /// doubled so the closing quote is not read as escaped, so C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string EscapeCommandLineArgument(string arg)
        {
            // Escape any double quotes
             arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");

            // Put quotes around the argument, doubling any trailing backslashes
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";

            return arg;
        }

        public int Run()
        {
            // Blocks the calling thread until RunAsync finishes, then returns its exit code: 0 on
            // success, -1 on failure.
            return RunAsync().GetAwaiter().GetResult();
        }

        private async Task CheckForDebugger()
        {
            if (_Host.Arguments.Contains(DebugFlag))
            {
                // Polls up to 20 times at half-second intervals, about 10 seconds in all, and
                // breaks into the debugger as soon as one is attached; with no debugger it simply
                // continues afterwards.
                for (int i = 0; i < 20; i++)
                {
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                        break;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(0.5));
                }
            }
        }

        public async Task<int> RunAsync()
        {
            try
            {
                string[] args = _Host.Arguments;

                // -silent and -autoexit combine with any of the actions below rather than being
                // actions of their own.
                if (args.Contains(SilentFlag))
                {
                    IsSilent = true;
                }
                if (args.Contains(AutoExitFlag))
                {
                    IsAutoExit = true;
                }
                
                // The chain fixes precedence. With both -elevate and -register only the elevation
                // runs here, and the relaunched process, which no longer has -elevate, then
                // performs the registration.
                if (args.Contains(ElevateFlag))
                {
                    RunElevated(args);
                }
                else if (args.Contains(RunAsServiceFlag))
                {
                    await RunAsService(args);
                }
                else if (args.Contains(RegisterServiceFlag))
                {
                    RegisterService();
                }
                else if (args.Contains(UnregisterServiceFlag))
                {
                    UnregisterService();
                }
                else if (args.Contains(StartServiceFlag))
                {
                    StartService();
                }
                else if (args.Contains(StopServiceFlag))
                {
                    StopService();
                }
                else if (args.Contains(HelpFlag))
                {
                    DisplayHelp();
                }
                else
                {
                    await RunInteractive(args);
                }

                return 0;
            }
            catch (Exception error)
            {
                // Any failure in the chosen action ends here with exit code -1. The log is flushed
                // first so that pending log output comes before the error text.
                if (!IsSilent)
                {
                    if (Logger != null)
                    {
                        await Logger.FlushAsync();
                    }
                    Console.WriteLine();
                    Console.WriteLine("ERROR: " + error.Message);
                    Console.WriteLine(error.StackTrace);
                }

                return -1;
            }
        }

        private void RunElevated(string[] args)
        {
            // When the entry assembly is a .dll, the path is rewritten to the .exe beside it with
            // the same name, so C:\app\app.dll becomes C:\app\app.exe, because that executable is
            // what gets started.
            string fullPath = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            if (fullPath.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                fullPath = fullPath.Substring(0, fullPath.Length - 3) + "exe";
            }
            Console.WriteLine("Starting application elevated: ");
            Console.WriteLine(fullPath);
            Console.WriteLine();
            // The runas verb with shell execution asks Windows for administrator rights. The new
            // process runs on its own, and this one returns without waiting for it.
            ProcessStartInfo startInfo = new ProcessStartInfo(fullPath)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Dropping -elevate keeps the relaunched process from asking for elevation again;
            // ArgumentList quotes each remaining argument itself.
            foreach (var argument in args.Where(a => a != ElevateFlag))
                startInfo.ArgumentList.Add(argument);
            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception win32Error)
            {
                // A declined elevation prompt is swallowed, so RunAsync still returns 0; any other
                // launch failure propagates and yields -1.
                if (win32Error.NativeErrorCode != 1223)  // Cancelled
                {
                    throw;
                }
            }
        }

        private async Task RunAsService(string[] args)
        {
            // Passes this instance to the service manager, which drives it through the
            // IWin32Service members above.
            Win32ServiceManager serviceHost = new Win32ServiceManager();
            await serviceHost.RunServiceAsync(this, args);
        }

        private async Task RunInteractive(string[] args)
        {
            await CheckForDebugger();

            // Set before StartAsync so the host already sees interactive mode while it starts.
            _Host.IsRunningInteractive = true;
            await _Host.StartAsync(CancellationToken.None);

            Logger?.Trace();
            Console.WriteLine("Press ESC or ENTER to terminate service");
            Console.WriteLine();
            // Polls every 100 ms instead of blocking on ReadKey so the auto-exit check also runs.
            // Escape or Enter ends the loop, Delete or Clear wipes the screen, and other keys are
            // ignored.
            while (true)
            {
                if (Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = Console.ReadKey(true);
                    if (key.Key == ConsoleKey.Escape || key.Key == ConsoleKey.Enter)
                    {
                        break;
                    }
                    if (key.Key == ConsoleKey.Delete || key.Key == ConsoleKey.OemClear || key.Key == ConsoleKey.Clear)
                    {
                        Console.Clear();
                    }
                }
                else if (IsAutoExit && _Host.BackgroundTask.IsCompleted)
                {
                    break;
                }
                else
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
            }

            Logger?.Trace();
            try
            {
                // Stopping runs on a pool task that cancels tokenSource when it is done, while
                // this loop prints one dot per second. After 30 seconds the loop gives up waiting
                // and the method returns, even though the stop may still be running.
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                Task t = Task.Run(async () =>
                {
                    Console.WriteLine("Stop Service.");
                    await _Host.StopAsync();
                    tokenSource.Cancel();
                });
                for (int i = 0; i < 30; i++)
                {
                    if (tokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    Console.Write(".");
                    await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                }
                Console.WriteLine();
            }
            catch (Exception error)
            {
                Logger?.Error(error);
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Builds the service command line from this process's own arguments: -register is removed,
        /// each remaining argument is quoted, and -service is appended so that the service start
        /// takes the RunAsService branch.
        /// </summary>
        private void RegisterService()
        {
            List<string> args = Environment.GetCommandLineArgs()
                .Where(arg => arg != RegisterServiceFlag)
                .Select(EscapeCommandLineArgument)
                .ToList();
            args.Add(RunAsServiceFlag);

            string programPath = Process.GetCurrentProcess().MainModule.FileName;
            // Environment.GetCommandLineArgs lists the program itself first. For a standalone
            // executable that entry is dropped because programPath already names it; under
            // dotnet.exe it is kept as the argument dotnet.exe runs. For example, app.exe
            // -register -silent becomes the app.exe path followed by "-silent" -service.
            if (!programPath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                args.RemoveAt(0);
            }
            string commandLine = programPath + " " + string.Join(" ", args);

            Win32ServiceManager serviceManager = new Win32ServiceManager();
            // Registers the service under the host's name to run as LocalSystem; the success
            // message prints only if this call returns without throwing.
            serviceManager.CreateOrUpdateService(ServiceName, ServiceDisplayName, ServiceDescription, commandLine, Win32ServiceCredentials.LocalSystem, true, true, ErrorSeverity.Normal);
            Console.WriteLine("Successfully registered and started service \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
        }

        private void UnregisterService()
        {
            Win32ServiceManager serviceManager = new Win32ServiceManager();
            serviceManager.DeleteService(ServiceName);

            Console.WriteLine("Successfully unregistered service \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
        }

        private void StartService()
        {
            Win32ServiceManager serviceManager = new Win32ServiceManager();
            serviceManager.StartService(ServiceName);

            Console.WriteLine("Successfully started service \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
        }

        private void StopService()
        {
            Win32ServiceManager serviceManager = new Win32ServiceManager();
            serviceManager.StopService(ServiceName);

            Console.WriteLine("Successfully stopped service \"" + ServiceDisplayName + "\" (\"" + ServiceDescription + "\")");
        }

        private void DisplayHelp()
        {
            Console.WriteLine(ServiceDescription);
            Console.WriteLine();
            Console.WriteLine("Use one of the following options:");
            Console.WriteLine("  " + RegisterServiceFlag + "     Registers and starts this program as a windows service named \"" + ServiceDisplayName + "\"");
            Console.WriteLine("  " + UnregisterServiceFlag + "   Removes the windows service");
            Console.WriteLine("  " + StartServiceFlag + "        Start the windows service");
            Console.WriteLine("  " + StopServiceFlag + "         Stop the windows service");
            Console.WriteLine("  " + HelpFlag + "         Shows this help text");
            Console.WriteLine("  " + ElevateFlag + "      Run as administartor");
            Console.WriteLine("  " + SilentFlag + "       Run silent (no output)");
            Console.WriteLine("  " + AutoExitFlag + "     Exit application when all tasks are finished");
            Console.WriteLine("  " + RunAsServiceFlag + "      Used internally to start as windows service");
            Console.WriteLine("  " + DebugFlag + "        Wait 20s for debugger to attach before continuing");
            Console.WriteLine();
        }
    }
}
