/*
 * Declares the retry contract implemented by DatabaseExceptionResolver. It has sync and async
 * overloads for actions with and without a result, and async overloads with and without a token
 * passed to the action. Each carries the caller member and line so the duration guard sees the
 * original call site.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Sql;

public interface IDatabaseExceptionResolver
{
    void Retry(Action action, SqlRetryOptions? options = null, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    TResult Retry<TResult>(Func<TResult> action, SqlRetryOptions? options = null, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    /// <summary>
    /// Options has no default on the async overloads; the default-interface members below cover
    /// calls that give no options.
    /// </summary>
    Task RetryAsync(Func<Task> action, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    Task RetryAsync(Func<CancellationToken, Task> action, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    Task<T> RetryAsync<T>(Func<Task<T>> func, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> func, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0);

    /// <summary>
    /// Casting null to SqlRetryOptions? binds the call to the options overload instead of this
    /// member. The implementation then falls back to configuration and the Deadlock preset.
    /// </summary>
    public Task RetryAsync(Func<Task> action, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
        => RetryAsync(action, (SqlRetryOptions?)null, cancellationToken, member, line);

    public Task RetryAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
        => RetryAsync(action, (SqlRetryOptions?)null, cancellationToken, member, line);

    public Task<T> RetryAsync<T>(Func<Task<T>> func, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
        => RetryAsync(func, (SqlRetryOptions?)null, cancellationToken, member, line);

    public Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> func, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
        => RetryAsync(func, (SqlRetryOptions?)null, cancellationToken, member, line);
}
