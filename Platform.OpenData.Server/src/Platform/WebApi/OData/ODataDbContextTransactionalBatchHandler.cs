/*
 * Runs an OData batch through the default handler, then checks every response for a non-success
 * status. When none failed and a change set exists, it resolves TContext from the first change-set
 * request's services, saves that context's pending changes once and disposes it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Batch;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;

namespace Platform.WebApi.OData
{
    public class ODataDbContextTransactionalBatchHandler<TContext> : DefaultODataBatchHandler where TContext : DbContext
    {
        private readonly TransactionOptions TransactionOptions = new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted };

        protected bool HasFailed { get; set; }

        public override Task ProcessBatchAsync(HttpContext context, RequestDelegate nextHandler) => base.ProcessBatchAsync(context, nextHandler);

        public override async Task<IList<ODataBatchResponseItem>> ExecuteRequestMessagesAsync(IEnumerable<ODataBatchRequestItem> requests, RequestDelegate handler)
        {
            var responses = await base.ExecuteRequestMessagesAsync(requests, handler);

            // An operation fails on a non-success status, a change set fails if any of its
            // requests does, and other items count as success. E.g. a 200 operation plus a change
            // set returning 201 and 400 gives true, so no save runs.
            var hasFailed = HasFailed = responses.Any(response =>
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

            if (!hasFailed && responses.Any(r => r is ChangeSetResponseItem))
            {
                var firstContext = responses.OfType<ChangeSetResponseItem>().SelectMany(s => s.Contexts).FirstOrDefault();
                // Change sets with no request contexts end here, without touching a database
                // context.
                if (firstContext == null)
                {
                    return responses;
                }

                var dbContext = firstContext.RequestServices.GetService<TContext>();

                try
                {
                    // Uses the first request's abort token, so aborting that request cancels the
                    // save; the context is disposed whether the save succeeds or throws.
                    await dbContext.SaveChangesAsync(firstContext.RequestAborted);
                }
                finally
                {
                    dbContext?.Dispose();
                }
            }

            return responses;
        }
    }
}
