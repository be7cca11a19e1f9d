/*
 * Base class for long-running services: the explicit IBackgroundTask.RunAsync logs the start,
 * awaits the subclass RunAsync, logs and rethrows failures, and runs cleanup in a finally block.
 * Subclasses register tasks with AddTask and objects with AddDisposable. Cleanup first awaits all
 * registered tasks, then disposes the registered objects, preferring DisposeAsync, and finally
 * rethrows any task failure. The service provider and logger are taken from
 * CallStackServiceLocator at construction, and the attributes mark the class Singleton and alias
 * it to IBackgroundTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection.Attributes;
using Platform.Services.Abstract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Services.Hosted;

[Singleton][ServiceAlias(typeof(IBackgroundTask))]
public abstract class BackgroundTask : IBackgroundTask
{
    /// <summary>
    /// May be null when no ILoggerFactory is registered, which is why every log call uses the
    /// null-conditional operator.
    /// </summary>
    protected readonly ILogger                    Logger;
    protected readonly IServiceProvider           ServiceProvider;

    /// <summary>
    /// Objects disposed in insertion order by OnCleanupAsync and then cleared; null entries are
    /// skipped.
    /// </summary>
    private List<object> Disposables = new List<object>();
    /// <summary>
    /// Tasks awaited together by OnCleanupAsync before any disposal; unlike Disposables, this list
    /// is not cleared afterwards.
    /// </summary>
    private List<Task> Tasks = new List<Task>();

    protected BackgroundTask()
    {
        // Read from the ambient locator in the base constructor, which runs before any subclass
        // constructor body.
        ServiceProvider = CallStackServiceLocator.ServiceProvider;
        // GetService returns null when no factory is registered, which leaves Logger null.
        Logger = ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType());
    }

    /// <summary>
    /// Explicit implementation forwards to the protected virtual, so subclasses can override it
    /// without exposing it publicly.
    /// </summary>
    bool IBackgroundTask.AutoStart => AutoStart;
    
    protected virtual bool AutoStart => true;

    /// <summary>
    /// Returns its argument so registration can be inlined, e.g. var timer = AddDisposable(new
    /// Timer(...)).
    /// </summary>
    protected T AddDisposable<T>(T disposable)
    {
        Disposables.Add(disposable);
        return disposable;
    }

    /// <summary>
    /// Returns the same task so it can be registered and kept in one expression.
    /// </summary>
    protected Task AddTask(Task task)
    {
        this.Tasks.Add(task);
        return task;
    }

    /// <summary>
    /// Hosts call this explicit entry point; the finally block makes cleanup run after success,
    /// failure and cancellation alike.
    /// </summary>
    async Task IBackgroundTask.RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            Logger?.Information("Started background task", 54, "RunAsync");
            await RunAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger?.Error(ex, "Background task failed", 60, "RunAsync");
            // Rethrows after logging so the caller still sees the failure; cleanup runs first
            // through the finally block.
            throw;
        }
        finally
        {
            Logger?.Debug("Cleanup background task", 65, "RunAsync");
            // If cleanup throws because a registered task failed, that exception replaces any
            // exception coming from RunAsync.
            await OnCleanupAsync();
            Logger?.Information("Stopped background task", 69, "RunAsync");
        }
    }

    protected virtual async Task OnCleanupAsync()
    {
        Exception failure = null;
        if (this.Tasks.Any())
        {
            // Waits for every added task first, so objects those tasks still use are not disposed
            // early. If any of them fails, the exception is raised after the disposal loop below
            // has run.
            try
            {
                await Task.WhenAll(this.Tasks);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }

        // Each object is disposed inside its own try, so one failing disposal is logged and the
        // remaining objects are still disposed.
        foreach(var disposable in Disposables)
        {
            try
            {
                switch (disposable)
                {
                    case null:
                        continue;
                    // IAsyncDisposable objects are awaited here and then, if they also implement
                    // IDisposable, passed to Dispose below as well; null entries skip both through
                    // continue.
                    case IAsyncDisposable asyncDisposable:
                        await asyncDisposable.DisposeAsync();
                        break;
                }

                (disposable as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Background task cleanup object failed {disposable}", 88, "OnCleanupAsync");
            }
        }

        // Clearing keeps a second cleanup from disposing the same objects again.
        Disposables.Clear();

        // ExceptionDispatchInfo.Throw rethrows the task failure with its original stack trace.
        if (failure != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// Subclass work; returning or throwing ends the background task and triggers cleanup.
    /// </summary>
    protected abstract Task RunAsync(CancellationToken cancellationToken);
}
