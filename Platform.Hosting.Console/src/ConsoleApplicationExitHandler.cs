/*
 * Decides the process exit code after the host has run, and shows any recorded failure before the
 * console ends. Under a Windows service the service's own exit code is returned at once. Otherwise
 * an exception stored by ConsoleExit.Fail is printed in colour, the method waits for ENTER, and it
 * then returns Environment.ExitCode.
 */
using System;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using Platform.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System.ServiceProcess;

namespace Platform.Hosting
{
    /// <summary>
    /// Implements a console application exit handler.
    /// </summary>
    [Singleton(typeof(IApplicationExitHandler))]
    public class ConsoleApplicationExitHandler : IApplicationExitHandler
    {
        private readonly IHostLifetime HostLifetime;

        public ConsoleApplicationExitHandler(IHostLifetime hostLifetime)
        {
            HostLifetime = hostLifetime;
        }

        public async Task<int> RunAsync(IHost host, CancellationToken cancellationToken)
        {
            // Return ExitCode set by ServiceBase
            var serviceBase = HostLifetime as ServiceBase;
            // Under a service the method returns here, so no console text is written and the
            // stored Error is not shown.
            if (serviceBase != null) return serviceBase.ExitCode;

            if (ConsoleExit.Error != null)
            {
                System.Console.ForegroundColor = ConsoleColor.Red;
                System.Console.WriteLine($"Console Application Failed:");

                System.Console.ForegroundColor = ConsoleColor.DarkYellow;
                System.Console.Write(ConsoleExit.Error.ToText());
                System.Console.WriteLine();
                System.Console.WriteLine();

                System.Console.ForegroundColor = ConsoleColor.White;
                System.Console.WriteLine($"press ENTER to exit ...");
                // Blocks until a line is read on standard input, so the failure text stays on
                // screen until the user answers.
                System.Console.ReadLine();
            }

            return Environment.ExitCode;
        }
    }
}
