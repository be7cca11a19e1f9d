/*
 * Drives a built host through the platform lifecycle: start handlers, initializers, host start, an
 * optional application, the wait for shutdown, exit handlers and disposal. RunPlatformAsync chains
 * StartPlatformAsync, WaitForPlatformShutdownAsync and ExitPlatformAsync. Its result is the exit
 * code from IHostExit when one is registered, otherwise 0. The logger factory, IHostExit and the
 * application types are all optional and are looked up at each step. UsePlatform on IHost wraps
 * the exit half in an async-disposable object for use with await using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting
{
    public static class IHostExtensions
    {
        /// <summary>
        /// Execute application start handlers
        /// </summary>
        public static async Task<bool> ExecuteApplicationStartHandlersAsync(this IHost host, IEnumerable<IApplicationStartHandler> runners, CancellationToken cancellationToken = default)
        {
            // Outside the Browser platform, the console is reset to white on black before any
            // handler writes to it.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Create("Browser")))
            {
                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.White;
            }

            var result = ApplicationStartResult.SkipNone;
            foreach (var runner in runners)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var currentResult = await runner.RunAsync(host, cancellationToken);
                // Results are combined as flags with OR, so a skip asked for by an earlier handler
                // persists. For example, SkipAppliction followed by SkipNone still makes this
                // method return false.
                result |= currentResult;
                
                // Once SkipHandlers is among the combined flags, the remaining handlers do not
                // run, but the flags gathered so far still decide the result.
                if (result.HasFlag(ApplicationStartResult.SkipHandlers))
                    break;
            }

            // True means the application should go on. With no handlers the result stays SkipNone,
            // so this returns true.
            return !result.HasFlag(ApplicationStartResult.SkipAppliction);
        }
       
        /// <summary>
        /// Execute application exit handlers
        /// </summary>
        public static async Task ExecuteApplicationExitHandlersAsync(this IHost host, IEnumerable<IApplicationExitHandler> runners, CancellationToken cancellationToken = default)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Create("Browser")))
            {
                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.White;
            }

            foreach (var runner in runners)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The handler's result is cast to ApplicationExitResult, and any value other than
                // SkipNone stops the remaining exit handlers.
                if ((ApplicationExitResult)await runner.RunAsync(host, cancellationToken) != ApplicationExitResult.SkipNone)
                    break;
            }
        }

        /// <summary>
        /// Start a platform host
        /// </summary>
        public static Task<bool> StartPlatformAsync(this IHost host, CancellationToken cancellationToken = default) => host.StartPlatformAsync(false, cancellationToken);
        public static async Task<bool> StartPlatformAsync(this IHost host, bool runHandlers, CancellationToken cancellationToken = default)
        {
            ILogger? logger = null;
            IHostExit? hostExit = null;
            
            try
            {
                logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger("Program");

                hostExit = host.Services.GetService<IHostExit>();

                // Every registered start handler is resolved into an array up front, even ones
                // that run after a handler stops the chain.
                var handlers = runHandlers ? host.Services.GetServices<IApplicationStartHandler>().ToArray() : Array.Empty<IApplicationStartHandler>();
                if (runHandlers)
                {
                    logger?.Debug("Host run start handlers");
                    
                    // False means a handler asked to skip the application, so initializers and
                    // host start never run.
                    if (await host.ExecuteApplicationStartHandlersAsync(handlers, cancellationToken) == false)
                        return false;
                }
                
                logger?.Debug("Host initialize application");

                // Initializers finish before host.StartAsync, so hosted services start only after
                // initialization is done.
                await host.Services.RunInitializersAsync(cancellationToken);
                
                logger?.Debug("Host start application");
                await host.StartAsync(cancellationToken).ConfigureAwait(false);

                var conditionalHostApplication = host.Services.GetService<IConditionalHostApplication>();
                if (conditionalHostApplication != null)
                {
                    // Uses IHostExit's ApplicationStopping token when there is one, otherwise the
                    // caller's token. A true result makes this method return false, so
                    // RunPlatformAsync goes straight to exit without waiting for shutdown.
                    if (await conditionalHostApplication!.RunAsync(hostExit?.ApplicationStopping ?? cancellationToken))
                        return false;
                }

                var hostApplication = host.Services.GetService<IHostApplication>();
                if (hostApplication != null)
                {
                    // A registered IHostApplication runs to completion, and the host then moves on
                    // to exit, again without the wait for shutdown.
                    await hostApplication.RunAsync(hostExit?.ApplicationStopping ?? cancellationToken);
                    return false;
                }

                // Reached only with no application type registered, or with a conditional one that
                // returned false. Here the caller must wait for shutdown.
                return true;
            }
            catch (Exception error)
            {
                logger?.Critical(error, "Host failed starting application");
                // Failures are reported to IHostExit with the unhandled-exception code and become
                // a false return. Without IHostExit, only the log records them.
                hostExit?.Fail(ExitCodes.UnhandledException, error);

                return false;
            }
        }

        /// <summary>
        /// Stop a platform host
        /// </summary>
        public static Task<int> ExitPlatformAsync(this IHost host, CancellationToken cancellationToken = default) => host.ExitPlatformAsync(false, cancellationToken);
        public static async Task<int> ExitPlatformAsync(this IHost host, bool runHandlers, CancellationToken cancellationToken = default)
        {
            ILogger? logger = null;
            // Resolved outside the try, so its ExitCode is still there for the return value if
            // anything below throws.
            IHostExit? hostExit = host.Services.GetService<IHostExit>();

            try
            {
                logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger("Program");

                // Request application exit
                if (hostExit?.ApplicationStopping.IsCancellationRequested == false)
                    hostExit.Exit();

                // Wait for shuwdown to occur
                logger?.Debug("Host is shutting down");
                await host.WaitForPlatformShutdownAsync(cancellationToken);

                if (runHandlers)
                {
                    var exitHandlers = runHandlers ? host.Services.GetServices<IApplicationExitHandler>().ToArray() : Array.Empty<IApplicationExitHandler>();
                
                    if (exitHandlers.Any())
                    {
                        logger?.Debug("Host run exit handlers");

                        // Logs are flushed before exit handlers run. Without an ILoggerFlush, a
                        // fixed five-second delay is used instead.
                        var loggerFlush = host.Services.GetService<ILoggerFlush>();
                        if (loggerFlush != null)
                            await loggerFlush.FlushAsync(cancellationToken);
                        else
                            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                        await host.ExecuteApplicationExitHandlersAsync(exitHandlers, cancellationToken);
                    }
                }

                // DisposeAsync is used when the host supports it; otherwise Dispose is called.
                if (host is IAsyncDisposable asyncDisposable)
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                else
                    host.Dispose();
            }
            catch (Exception error)
            {
                // Errors during exit are only logged, and the exit code is still returned.
                logger?.Critical(error, "Host failed exiting application");
            }

            // Without IHostExit the result is 0, even after a failure.
            return hostExit?.ExitCode ?? 0;
        }

        public static async Task WaitForPlatformShutdownAsync(this IHost host, CancellationToken cancellationToken = default)
        {
            var hostExit = host.Services.GetService<IHostExit>();
            // When IHostExit is registered it does the wait for shutdown; otherwise the standard
            // host wait is used.
            if (hostExit != null)
                await hostExit.WaitForShutdownAsync(host, cancellationToken);
            else
                await host.WaitForShutdownAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<int> RunPlatformAsync(this IHost host, CancellationToken cancellationToken = default)
        {
            // Handlers run by default everywhere except on the Browser platform.
            return await host.RunPlatformAsync(!RuntimeInformation.IsOSPlatform(OSPlatform.Create("Browser")), cancellationToken);
        }

        public static async Task<int> RunPlatformAsync(this IHost host, bool runHandlers, CancellationToken cancellationToken = default)
        {
            // If start returns false, the wait for shutdown is skipped and exit begins at once.
            var started = await host.StartPlatformAsync(runHandlers, cancellationToken).ConfigureAwait(false);
            if (started)
                await host.WaitForPlatformShutdownAsync(cancellationToken).ConfigureAwait(false);

            // ExitPlatformAsync asks for exit if stopping has not begun and waits for shutdown
            // itself, which also covers the path where start returned false.
            return await host.ExitPlatformAsync(runHandlers, cancellationToken);
        }

        /// <summary>
        /// Disposing the returned object, e.g. with await using, runs ExitPlatformAsync with the
        /// given flag; handlers are off by default.
        /// </summary>
        public static IAsyncDisposable UsePlatform(this IHost host, bool runHandler = false)
        {
            return new PlatformDisposer(host, runHandler);
        }
        
        class PlatformDisposer : IAsyncDisposable
        {
            private readonly IHost Host;
            private readonly bool RunHandlers;
            
            public PlatformDisposer(IHost host, bool runHandlers)
            {
                Host = host;
                RunHandlers = runHandlers;
            }
            
            public async ValueTask DisposeAsync()
            {
                // No cancellation token is passed, so this exit cannot be cancelled.
                await Host.ExitPlatformAsync(RunHandlers);
            }
        }
    }
}
