/*
 * Raises the same save lifecycle signals as the generic interceptor, but uses the non-generic
 * signal types and the non-generic SaveChangesInterceptorBase. Every handler checks DataContext
 * first and does nothing without one. The saving handlers report the WasModified value that
 * listeners leave on the signal. The saved and accepted handlers pass the base's captured changed
 * entries, and the failure handlers pass the exception.
 */
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Signals;
using Platform.Signals;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interceptors;

internal class DataContextSaveChangesSignalInterceptor : SaveChangesInterceptorBase
{
    private readonly ISignalService SignalService;

    public DataContextSaveChangesSignalInterceptor(ISignalService signalService)
    {
        SignalService = signalService;
    }

    /// <summary>
    /// Returns false when no context is attached; otherwise it returns WasModified as read after
    /// the synchronous Raise.
    /// </summary>
    protected override bool OnSavingChanges(bool nested)
    {
        if (DataContext == null) return false;

        var signal = new DataContextSavingChangesSignal(DataContext, StartDateTime, StartOffset, Properties, nested);
        SignalService.Raise(DataContext, signal);

        return signal.WasModified;
    }

    /// <summary>
    /// Awaits RaiseAsync, passing the cancellation token, so WasModified is read only after
    /// asynchronous listeners finish.
    /// </summary>
    protected override async Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken)
    {
        if (DataContext == null) return false;

        var signal = new DataContextSavingChangesSignal(DataContext, StartDateTime, StartOffset, Properties, nested);
        await SignalService.RaiseAsync(DataContext, signal, cancellationToken);

        return signal.WasModified;
    }

    /// <summary>
    /// Raised after a successful save, with the entries recorded by the base for this call.
    /// </summary>
    protected override void OnSavedChanges()
    {
        if (DataContext != null)
        {
            var signal = new DataContextSavedChangesSignal(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnSavedChangesAsync(CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSavedChangesSignal(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }

    /// <summary>
    /// Carries the same entries as the saved signal, but is raised at the accept-changes stage.
    /// </summary>
    protected override void OnAcceptedChanges()
    {
        if (DataContext != null)
        {
            var signal = new DataContextAcceptedChangesSignal(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnAcceptedChangesAsync(CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextAcceptedChangesSignal(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }

    /// <summary>
    /// Only reports the failure; the exception itself is left for the base and EF Core to handle.
    /// </summary>
    protected override void OnSaveChangesFailed(Exception exception)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSaveChangesFailedSignal(DataContext, StartDateTime, StartOffset, Properties, exception);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnSaveChangesFailedAsync(Exception exception, CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSaveChangesFailedSignal(DataContext, StartDateTime, StartOffset, Properties, exception);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }
}
