/*
 * Reads the start-up command line before the application runs and tells the host how much of the
 * run to skip. A help flag prints the console commands and returns SkipAppliction. A position flag
 * moves the console window through Win32 calls, and with four numbers it also resizes it.
 * Cancellation ends with exit code 0 and any other exception with -1, and both return SkipAll.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Platform.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;

namespace Platform.Hosting
{
    /// <summary>
    /// Implements a start command line arguments handler.
    /// </summary>
    [Singleton(typeof(IApplicationStartHandler))]
    public class ConsoleApplicationStartHandler : IApplicationStartHandler
    {
        // Command line arguments
        const string HelpFlag = "help";
        const string PositionFlag = "position";

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        /// <summary>
        /// SetWindowPos flag that keeps the current window size, so the zero width and height
        /// passed with it are ignored.
        /// </summary>
        const int SWP_NOSIZE = 0x0001;

        public async Task<ApplicationStartResult> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            try
            {
                var configuration = host.Services.GetService<IConfiguration>();

                // Check --help command
                if (CommandLineArguments.GetFirstByName(HelpFlag) != null)
                {
                    RunDisplayHelp(configuration);
                    return ApplicationStartResult.SkipAppliction;
                }

                // Set Console Position
                // example: dotnet Platform.Hosting.Example01.dll --position 0;0
                string position = CommandLineArguments.GetFirstByName(PositionFlag);
                // Each ';'-separated part must parse as an integer, or int.Parse throws and the
                // general catch below sets exit code -1; "0;0" gives values {0, 0}.
                var values = position?.Split(';').Select(i => int.Parse(i)).ToArray();
                if (values != null)
                {
                    var hwnd = GetConsoleWindow();
                    // Two values move the window to x=values[0] and y=values[1]. Four values also
                    // set the width and height, and any other count leaves the window as it is.
                    if (values.Length == 2) SetWindowPos(hwnd, 0, values[0], values[1], 0, 0, SWP_NOSIZE);
                    if (values.Length == 4) SetWindowPos(hwnd, 0, values[0], values[1], values[2], values[3], 0);
                }
                return ApplicationStartResult.SkipNone;
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a normal stop, so exit code 0 is set even though nothing
                // else runs.
                Environment.ExitCode = 0;
                return ApplicationStartResult.SkipAll;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Console Application Start Handler failed");
                System.Console.Write(ex.ToText());
                Environment.ExitCode = -1;
                return ApplicationStartResult.SkipAll;
            }
        }

        /// <summary>
        /// Displays Console help that was detected as command line arguments.
        /// </summary>
        public static void RunDisplayHelp(IConfiguration configuration)
        {
            var options = configuration.GetSection("App").Get<PlatformOptions>() ?? new PlatformOptions();
            System.Console.WriteLine("Console commands:");
            System.Console.WriteLine("  -position x;y      set window position");
            System.Console.WriteLine("  -position x;y;w;h  set window position and size");
            System.Console.WriteLine();
        }
    }
}
