/*
 * Turns each stage of a SaveChanges call on a TContext into a signal raised through
 * ISignalService: saving, saved, accepted and failed, each in a synchronous and an asynchronous
 * form. Each signal carries the context, StartDateTime, StartOffset and Properties kept by the
 * base class. It also carries the nested flag, the changed entries or the exception, depending on
 * the stage. Every handler does nothing when the base has no DataContext. The saving handlers
 * return the signal's WasModified after listeners run.
 */
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Signals;
using Platform.Signals;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Interceptors;

internal class DataContextSaveChangesSignalInterceptor<TContext> : SaveChangesInterceptorBase<TContext>
    where TContext : DbContext
{
    /// <summary>
    /// Used by every handler below; the instance is supplied through the constructor and never
    /// replaced.
    /// </summary>
    private readonly ISignalService SignalService;

    public DataContextSaveChangesSignalInterceptor(ISignalService signalService)
    {
        SignalService = signalService;
    }

    /// <summary>
    /// With no context attached this returns false and raises nothing; otherwise it returns
    /// whatever WasModified holds once Raise has returned.
    /// </summary>
    protected override bool OnSavingChanges(bool nested)
    {
        if (DataContext == null) return false;

        var signal = new DataContextSavingChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, nested);
        SignalService.Raise(DataContext, signal);

        return signal.WasModified;
    }

    /// <summary>
    /// Works like OnSavingChanges, but awaits RaiseAsync with the cancellation token before reading
    /// WasModified.
    /// </summary>
    protected override async Task<bool> OnSavingChangesAsync(bool nested, CancellationToken cancellationToken)
    {
        if (DataContext == null) return false;
        
        var args = new DataContextSavingChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, nested);
        await SignalService.RaiseAsync(DataContext, args, cancellationToken);

        return args.WasModified;
    }

    /// <summary>
    /// Passes SaveChangesChangedEntityEntries, the entries the base captured for this save, to
    /// listeners once the save has succeeded.
    /// </summary>
    protected override void OnSavedChanges()
    {
        if (DataContext != null)
        {
            var signal = new DataContextSavedChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnSavedChangesAsync(CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSavedChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }

    /// <summary>
    /// Raised at the accept-changes stage with the same captured entries as the saved signal.
    /// </summary>
    protected override void OnAcceptedChanges()
    {
        if (DataContext != null)
        {
            var signal = new DataContextAcceptedChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnAcceptedChangesAsync(CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextAcceptedChangesSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, SaveChangesChangedEntityEntries);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }

    /// <summary>
    /// Hands the exception to listeners; nothing here rethrows it or swallows it.
    /// </summary>
    protected override void OnSaveChangesFailed(Exception exception)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSaveChangesFailedSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, exception);
            SignalService.Raise(DataContext, signal);
        }
    }

    protected override async Task OnSaveChangesFailedAsync(Exception exception, CancellationToken cancellationToken)
    {
        if (DataContext != null)
        {
            var signal = new DataContextSaveChangesFailedSignal<TContext>(DataContext, StartDateTime, StartOffset, Properties, exception);
            await SignalService.RaiseAsync(DataContext, signal, cancellationToken);
        }
    }
}
