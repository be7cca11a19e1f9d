/*
 * Wraps each OData batch in one ambient read-committed transaction that commits only when no
 * response reports a non-success status. ProcessBatchAsync opens the scope, resets the failure
 * flag and lets the base handler run the requests through ExecuteRequestMessagesAsync, which
 * records any failure in HasFailed. Afterwards the scope is completed only if the flag is false;
 * otherwise disposing it rolls back.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Batch;
using Microsoft.AspNetCore.OData.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.EntityFrameworkCore;

namespace Platform.WebApi.OData
{
    public class ODataTransactionalBatchHandler : DefaultODataBatchHandler
    {
        private readonly TransactionOptions       TransactionOptions = new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted };

        /// <summary>
        /// The box matters: a value assigned to an AsyncLocal inside an awaited call does not flow
        /// back to the caller, but changing the contents of a box created earlier by the caller
        /// does.
        /// </summary>
        private readonly AsyncLocal<StrongBox<bool>> FailedState = new AsyncLocal<StrongBox<bool>>();

        protected bool HasFailed
        {
            get => FailedState.Value?.Value ?? false;
            set
            {
                // A box created here is seen only by this async flow and its children, not by a
                // caller that never set one.
                if (FailedState.Value == null) FailedState.Value = new StrongBox<bool>();
                FailedState.Value.Value = value;
            }
        }

        public override async Task ProcessBatchAsync(HttpContext context, RequestDelegate nextHandler)
        {
            // Async flow is enabled so the ambient transaction follows awaits into the request
            // handlers.
            using var scope = new TransactionScope(TransactionScopeOption.Required, TransactionOptions, TransactionScopeAsyncFlowOption.Enabled);

            // Each batch gets its own flag so a result from another batch on this instance cannot
            // affect the commit.
            FailedState.Value = new StrongBox<bool>(false);

            await base.ProcessBatchAsync(context, nextHandler);

            if (!HasFailed) scope.Complete();
        }

        public override async Task<IList<ODataBatchResponseItem>> ExecuteRequestMessagesAsync(IEnumerable<ODataBatchRequestItem> requests, RequestDelegate handler)
        {
            var responses = await base.ExecuteRequestMessagesAsync(requests, handler);

            // A change set with a single 400 among its requests sets this to true, so the
            // transaction is not committed.
            HasFailed = responses.Any(response =>
                {
                    if (response is OperationResponseItem operationResponse)
                    {
                        return !operationResponse.Context.Response.IsSuccessStatusCode();
                    }
                    else if (response is ChangeSetResponseItem changeSetResponse)
                    {
                        return changeSetResponse.Contexts.Any(context => !context.Response.IsSuccessStatusCode());
                    }

                    return false;
                });

            return responses;
        }
    }
}
