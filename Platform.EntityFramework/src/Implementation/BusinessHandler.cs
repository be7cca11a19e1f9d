/*
 * Wraps a DbContext save in an ambient transaction and runs registered business hooks around it.
 * SaveAsync returns 0 at once when the change tracker has nothing pending. Otherwise it reads one
 * timestamp from the clock service and hands it to every hook. Pre-save business logics run
 * repeatedly until none reports a change, then changing notifications run, then the caller's save
 * callback, then changed notifications. The transaction is completed only after all of these steps
 * succeed.
 */
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.EntityFramework.Interfaces;
using Platform.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.EntityFramework.Implementation
{
    [ServiceRegistration(typeof(IBusinessHandler<>))]
    public class BusinessHandler<TContext> : IBusinessHandler<TContext> where TContext : DbContext
    {
        private readonly ILogger Logger;
        private readonly IClockService ClockService;

        /// <summary>
        /// Injected hook collections, each walked in enumeration order; a null collection is
        /// skipped rather than treated as an error.
        /// </summary>
        private readonly IEnumerable<IBusinessLogic<TContext>> BussinessLogics;
        private readonly IEnumerable<IBusinessDataChangingNotification<TContext>> BussinessChangingNotifications;
        private readonly IEnumerable<IBusinessDataChangedNotification<TContext>> BussinessChangedNotifications;

        public BusinessHandler(IClockService clockService, IEnumerable<IBusinessLogic<TContext>> bussinessLogics, IEnumerable<IBusinessDataChangingNotification<TContext>> bussinessChangingNotifications,
            IEnumerable<IBusinessDataChangedNotification<TContext>> bussinessChangedNotifications, ILogger<BusinessHandler<TContext>> logger)
        {
            Logger = logger;

            ClockService = clockService;

            BussinessLogics = bussinessLogics;
            BussinessChangingNotifications = bussinessChangingNotifications;
            BussinessChangedNotifications = bussinessChangedNotifications;
        }

        /// <summary>
        /// The callback gets false as its first argument, so the tracked entries stay unaccepted
        /// through the post-save notifications. This method accepts them afterwards only when
        /// acceptAllChangesOnSuccess is true, then returns the callback's result.
        /// </summary>
        public async Task<int> SaveAsync(TContext context, Func<bool, CancellationToken, Task<int>> saveCallback, bool acceptAllChangesOnSuccess, CancellationToken cancellationToken)
        {
            // Checked before the scope is opened, so in this case no transaction is created and no
            // hook runs.
            if (!context.ChangeTracker.HasChanges())
            {
                // Nothing to save
                return 0;
            }

            // SqlClient providers support ambient transactions via TransactionScope
            using (TransactionScope transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                // Read once, so pre-save logic and post-save notifications all receive the same
                // timestamp.
                System.DateTimeOffset now = ClockService.Now;

                // Cancellation passes through unchanged. Any other failure is logged and rethrown
                // as DbUpdateException, and leaving the using block without Complete rolls the
                // scope back.
                try
                {
                    // Allow business logics to make additional modifications
                    await OnRunBussinessLogicPreSaveAsync(context, now, cancellationToken);
                }
                catch (System.Exception exception) when (!(exception is System.OperationCanceledException))
                {
                    Logger.Error(exception, "Database Pre Save BussinessLogic failed");

                    throw new DbUpdateException("Pre-Save BussinessLogic failed", exception);
                }

                // Save all changes in one transaction
                int returnValue = await saveCallback(false, cancellationToken);

                // Changed notifications still run inside the transaction, so a failure here also
                // discards the save that has already run.
                try
                {
                    // Do here some after save actions!!!
                    await OnRunBussinessLogicPostSaveAsync(context, now, cancellationToken);
                }
                catch (System.Exception exception) when (!(exception is System.OperationCanceledException))
                {
                    Logger.Error(exception, "Database Post Save BussinessLogic failed");

                    throw new DbUpdateException("Post-Save BussinessLogic failed", exception);
                }

                // Accept all database changes if all saves was successfull
                if (acceptAllChangesOnSuccess)
                {
                    context.ChangeTracker.AcceptAllChanges();
                }

                // Complete the transaction to persist all changes
                transaction.Complete();

                return returnValue;
            }
        }

        private async Task OnRunBussinessLogicPreSaveAsync(TContext context, System.DateTimeOffset now, CancellationToken cancellationToken)
        {
            if (BussinessLogics != null)
            {
                // Starts true to force the first pass. Each pass runs every logic, and if any
                // returns true another full pass follows, so each logic sees changes made by the
                // others. The loop ends after a pass in which all return false.
                bool changed = true;

                while (changed)
                {
                    changed = false;

                    foreach (IBusinessLogic<TContext> businessLogic in BussinessLogics)
                    {
                        if (await businessLogic.RunAsync(context, now, cancellationToken))
                        {
                            changed = true;
                        }
                    }
                }
            }

            // Runs once, after the logic loop has settled, so the notifications see the final set
            // of pending changes.
            if (BussinessChangingNotifications != null)
            {
                foreach (IBusinessDataChangingNotification<TContext> bussinessChangingNotification in BussinessChangingNotifications)
                {
                    await bussinessChangingNotification.OnDataChangingAsync(context, now, cancellationToken);
                }
            }
        }

        private async Task OnRunBussinessLogicPostSaveAsync(TContext context, System.DateTimeOffset now, CancellationToken cancellationToken)
        {
            // Runs after the save callback, before this method accepts any changes on the tracker.
            if (BussinessChangedNotifications != null)
            {
                foreach (IBusinessDataChangedNotification<TContext> bussinessChangedNotification in BussinessChangedNotifications)
                {
                    await bussinessChangedNotification.OnDataChangedAsync(context, now, cancellationToken);
                }
            }
        }
    }
}
