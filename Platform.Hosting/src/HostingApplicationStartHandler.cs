/*
 * Reads the raw process command line for hosting flags before the application runs and tells the
 * start-handler pipeline what to skip. It is registered as a singleton IApplicationStartHandler,
 * and ExecuteApplicationStartHandlersAsync combines its result with those of other handlers. Flags
 * are checked in a fixed order: help, waiting for a debugger, a debugger break, then elevation.
 * Cancellation and failures are turned into a skip result and an exit code instead of being
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Platform.DependencyInjection;

#pragma warning disable CA1416

namespace Platform.Hosting
{
    [Singleton(typeof(IApplicationStartHandler))]
    public class HostingApplicationStartHandler : IApplicationStartHandler
    {
        const string HelpFlag = "-help";
        const string ElevateFlag = "-elevate";
        const string DebugFlag = "-debug";
        const string BreakFlag = "-break";

        public async Task<ApplicationStartResult> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            try
            {
                // Element 0 is the executable path. Contains below needs an exact, case-sensitive
                // match, so a flag such as -Help is not recognised.
                var arguments = Environment.GetCommandLineArgs();
                var configuration = host.Services.GetService<IConfiguration>();

                // Handle hosting commands
                if (arguments.Contains(HelpFlag))
                {
                    if (configuration != null)
                        RunDisplayHelp(arguments, configuration);

                    // Help is checked first and returns at once, so -help combined with other
                    // flags only prints the help.
                    return ApplicationStartResult.SkipAppliction;
                }

                // Wait to attach debugger
                if (arguments.Contains(DebugFlag))
                {
                    Console.WriteLine("ConsoleRunner waiting for debugger to attach ...");

                    // Polls every half second with no time limit. Cancelling the token throws
                    // OperationCanceledException, which the catch below turns into SkipAll.
                    while (!Debugger.IsAttached)
                        await Task.Delay(TimeSpan.FromSeconds(0.5), cancellationToken);

                    Console.WriteLine("ConsoleRunner debugger attached ...");
                }

                // Debugger break request
                if (arguments.Contains(BreakFlag) && Debugger.IsAttached)
                    Debugger.Break();

                // Start elevated process
                if (arguments.Contains(ElevateFlag))
                {
                    RunElevated(arguments);
                    // The current process stops after launching the elevated copy, so the
                    // remaining handlers and the application are skipped.
                    return ApplicationStartResult.SkipAll;
                }

                return ApplicationStartResult.SkipNone;
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a normal stop and gets exit code 0, while any other
                // failure sets -1.
                Environment.ExitCode = 0;
                return ApplicationStartResult.SkipAll;
            }
            catch (Exception error)
            {
                Console.WriteLine("Hosting Application Start Handler failed");
                Console.Write(error.ToText());

                Environment.ExitCode = -1;
                return ApplicationStartResult.SkipAll;
            }
        }

        public static void RunElevated(string[] args)
        {
            // Takes the path from the process's own element 0, not from args. A .dll path is
            // swapped for the matching executable by cutting the last three characters, e.g.
            // Tool.dll becomes Tool. and then Tool.exe.
            var path = Path.GetFullPath(Environment.GetCommandLineArgs()[0]);
            if (path.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                path = path.Substring(0, path.Length - 3) + "exe";

            Console.WriteLine("Starting application elevated:");
            Console.WriteLine(path);
            Console.WriteLine();

            // Verb only takes effect with UseShellExecute set to true; runas asks the operating
            // system to start the process with elevated rights.
            var info = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Drops element 0, the executable path, and every -elevate, so the new process does
            // not try to elevate again.
            foreach (var argument in args.Skip(1).Where(a => a != ElevateFlag))
                info.ArgumentList.Add(argument);

            try
            {
                // A Win32Exception with native code 1223 is swallowed and the method just returns.
                // Any other exception reaches RunAsync's catch, which sets exit code -1.
                Process.Start(info);

                Console.WriteLine("Started application elevated");
            }
            catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223)
            {
            }
        }

        public static void RunDisplayHelp(string[] args, IConfiguration configuration)
        {
            var platform = configuration.GetSection("App").Get<PlatformOptions>() ?? new PlatformOptions();

            // Lists only the three flags that RunAsync acts on; -help itself is not listed.
            Console.WriteLine("Hosting commands:");
            Console.WriteLine("  -elevate           Run as administartor");
            Console.WriteLine("  -debug             Wait 1m for debugger to attach before continuing");
            Console.WriteLine("  -break             Trigger debugger breakpoint before continuing");

            Console.WriteLine();
        }
    }
}
