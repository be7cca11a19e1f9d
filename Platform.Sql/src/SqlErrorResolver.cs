/*
 * Obsolete static wrappers that forward each call to a new DatabaseExceptionResolver built with a
 * null logger, options monitor and random service. With no configuration, CreateOptions fills the
 * gaps with 10 retries and a five-second guard. Warnings are logged only when the passed options
 * carry their own Logger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql
{
    [Obsolete("Use IDatabaseExceptionResolver")]
    public static class SqlErrorResolver
    {
        public static void RetryActionOnError(Action action, SqlRetryOptions options)
        {
            // A new resolver for each call means no state carries over between calls.
            DatabaseExceptionResolver resolver = new DatabaseExceptionResolver(null, null, null);
            resolver.Retry(action, options);
        }

        public static TResult RetryActionOnError<TResult>(Func<TResult> action, SqlRetryOptions options)
        {
            DatabaseExceptionResolver resolver = new DatabaseExceptionResolver(null, null, null);
            return resolver.Retry<TResult>(action, options);
        }

        public static Task RetryActionOnErrorAsync(Func<Task> action, SqlRetryOptions options, CancellationToken cancellationToken)
        {
            DatabaseExceptionResolver resolver = new DatabaseExceptionResolver(null, null, null);
            return resolver.RetryAsync(action, options, cancellationToken);
        }

        public static Task<TResult> RetryActionOnErrorAsync<TResult>(Func<Task<TResult>> action, SqlRetryOptions options, CancellationToken cancellationToken)
        {
            DatabaseExceptionResolver resolver = new DatabaseExceptionResolver(null, null, null);
            return resolver.RetryAsync<TResult>(action, options, cancellationToken);
        }
    }
}
