/*
 * Runs a caller's database action and repeats it while the failure it throws is judged retryable,
 * sleeping or awaiting a delay between attempts. Each public Retry or RetryAsync overload first
 * merges the caller's SqlRetryOptions with configured defaults in CreateOptions and opens a
 * DurationGuard that spans all attempts. It then loops: success returns, and a failure goes to
 * HandleException or HandleExceptionAsync, which ask HandleExceptionInternal whether to retry and
 * then wait. The attempt counter is local to each call, and a failure that is not retried leaves
 * wrapped in SqlUnresolvedException.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Delays;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.Logging;
using Platform.Services;

namespace Platform.Sql;

/// <summary>
/// Configuration-bound defaults that CreateOptions uses when the caller's SqlRetryOptions leave a
/// value null: ten retries and a five-second duration guard.
/// </summary>
[OptionsRegistration("App:DatabaseErrorHandling")]
internal class DatabaseExceptionResolverOptions
{
    public int? RetryCount { get; set; } = 10;

    /// <summary>
    /// Held as text such as "5s" and read only through GetDurationGuard, which passes ToTimeSpan a
    /// five-second fallback.
    /// </summary>
    public string? DurationGuard { get; set; } = "5s";

    public TimeSpan GetDurationGuard()
    {
        return DurationGuard.ToTimeSpan(TimeSpan.FromSeconds(5));
    }

    public ExponentialBackoffDelaySettings Delay { get; set; } = new ExponentialBackoffDelaySettings();
}

[Singleton(typeof(IDatabaseExceptionResolver))]
internal class DatabaseExceptionResolver : IDatabaseExceptionResolver
{
    private readonly ILogger Logger;
    private readonly IRandomService RandomService;
    /// <summary>
    /// Read through CurrentValue on each CreateOptions call, so later calls see changed
    /// configuration without rebuilding this singleton. It may be null, because SqlErrorResolver
    /// constructs the class with null arguments.
    /// </summary>
    private readonly IOptionsMonitor<DatabaseExceptionResolverOptions> Options;

    public DatabaseExceptionResolver(ILogger<DatabaseExceptionResolver> logger, IOptionsMonitor<DatabaseExceptionResolverOptions> options, IRandomService randomService)
    {
        Logger = logger;
        Options = options;
        RandomService = randomService;
    }

    /// <summary>
    /// The public overload passes its own member and line, so the guard receives the original call
    /// site rather than this helper's.
    /// </summary>
    private DurationGuard CreateTimeGuard(SqlRetryOptions options, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        return new DurationGuard(options.DurationGuard, options.Logger, member, line);
    }

    /// <summary>
    /// Builds a fresh record for this call and fills DurationGuard, Delay, RetryCount and Logger in
    /// order of precedence: the caller's value, then configuration, then a hard default. With null
    /// options every options?.X reads null, so the Deadlock preset contributes only the other
    /// fields such as RetryErrorCodes and RetryConcurrency. For example, a null argument with no
    /// configuration yields 10 retries and a 5s guard.
    /// </summary>
    private SqlRetryOptions CreateOptions(SqlRetryOptions? options)
    {
        var template = options ?? SqlRetryOptions.Deadlock;
        // The copy keeps the with-updates below off the caller's object and the shared Deadlock
        // preset.
        var resolved = template with { };

        resolved = resolved with { DurationGuard = options?.DurationGuard
                           ?? Options?.CurrentValue?.GetDurationGuard()
                           ?? TimeSpan.FromSeconds(5) };

        // A caller-supplied Delay is used as is; otherwise a new exponential backoff is built for
        // each call from the random service and the configured settings.
        resolved = resolved with { Delay = options?.Delay ?? new ExponentialBackoffDelayAlgorithm(RandomService, Options?.CurrentValue?.Delay) };

        // After this line RetryCount is never null, which HasRetriesLeft relies on when it reads
        // .Value.
        resolved = resolved with { RetryCount = options?.RetryCount
                        ?? Options?.CurrentValue?.RetryCount
                        ?? 10 };

        resolved = resolved with { Logger = options?.Logger ?? Logger };

        return resolved;
    }

    /// <summary>
    /// count is the number of failures already retried. With RetryCount 10, failures at counts 0
    /// through 9 retry and the failure at count 10 ends the loop, giving 11 attempts and 10
    /// retries.
    /// </summary>
    private bool HasRetriesLeft(int count, SqlRetryOptions options)
    {
        return count < options.RetryCount.Value;
    }

    /// <summary>
    /// Matches by simple type name on the type and on each base type, so a subclass of a type named
    /// DbUpdateConcurrencyException is found without a compile-time reference to that type.
    /// </summary>
    private bool HasRecursiveTypeName(string typeName, Type input)
    {
        while (input != null)
        {
            if (input.Name == typeName)
            {
                return true;
            }

            input = input.BaseType!;
        }

        return false;
    }

    /// <summary>
    /// Walks the exception and its InnerException chain, and the first recognised link decides. A
    /// concurrency exception returns RetryConcurrency, and a SqlException returns whether its
    /// Number is in RetryErrorCodes; deeper links are not examined. A chain with neither kind, or a
    /// call with no retries left, returns false.
    /// </summary>
    private bool HandleExceptionInternal(Exception exception, int count, SqlRetryOptions options)
    {
        if (!HasRetriesLeft(count, options))
        {
            return false;
        }

        while (exception != null)
        {
            if (exception is DBConcurrencyException || HasRecursiveTypeName("DbUpdateConcurrencyException", exception.GetType()))
            {
                return options?.RetryConcurrency ?? true;
            }

            if (exception is SqlException sqlException)
            {
                if (options == null)
                {
                    return true;
                }
                return options.RetryErrorCodes.Contains(sqlException.Number);
            }

            exception = exception.InnerException!;
        }

        return false;
    }

    /// <summary>
    /// Blocks the calling thread for the delay chosen by options.Delay, and first logs the
    /// triggering exception when a logger is set.
    /// </summary>
    private bool HandleException(Exception exception, int count, SqlRetryOptions options)
    {
        if (!HandleExceptionInternal(exception, count, options))
            return false;

        var delay = options.Delay.GetDelay();
        options.Logger?.Warning(exception, $"Retry sql action after {delay}");
        Thread.Sleep(delay);

        return true;
    }

    /// <summary>
    /// Makes the same decision as HandleException but awaits the delay. A cancelled token makes
    /// Task.Delay throw from inside the caller's catch block, and that exception propagates without
    /// being wrapped in SqlUnresolvedException.
    /// </summary>
    private async Task<bool> HandleExceptionAsync(Exception exception, int count, SqlRetryOptions options, CancellationToken cancellationToken)
    {
        if (!HandleExceptionInternal(exception, count, options))
            return false;

        var delay = options.Delay.GetDelay();
        options.Logger?.Warning(exception, $"Retry sql action after {delay}");
        await Task.Delay(delay, cancellationToken);

        return true;
    }

    public void Retry(Action action, SqlRetryOptions? options, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        // Disposed when the method returns or throws, so the guard covers every attempt and delay,
        // not a single try.
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;

        while (true)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex)
            {
                if (!HandleException(ex, count, options))
                {
                    // Non-retryable failures are wrapped as well, even on the first attempt, and
                    // the original exception becomes InnerException.
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }

    public TResult Retry<TResult>(Func<TResult> func, SqlRetryOptions? options, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;

        while (true)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex, count, options))
                {
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }

    /// <summary>
    /// The token reaches only the backoff delay, not the action.
    /// </summary>
    public async Task RetryAsync(Func<Task> action, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;
        while (true)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex)
            {
                if (!await HandleExceptionAsync(ex, count, options, cancellationToken))
                {
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }

    /// <summary>
    /// Here the same token is passed to every attempt of the action as well as to the delay.
    /// </summary>
    public async Task RetryAsync(Func<CancellationToken, Task> action, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;
        while (true)
        {
            try
            {
                await action(cancellationToken);
                return;
            }
            catch (Exception ex)
            {
                if (!await HandleExceptionAsync(ex, count, options, cancellationToken))
                {
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }

    public async Task<T> RetryAsync<T>(Func<Task<T>> func, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;

        while (true)
        {
            try
            {
                return await func();
            }
            catch (Exception ex)
            {
                if (!await HandleExceptionAsync(ex, count, options, cancellationToken))
                {
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }

    public async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> func, SqlRetryOptions options, CancellationToken cancellationToken = default, [CallerMemberName] string? member = null, [CallerLineNumber] int line = 0)
    {
        options = CreateOptions(options);
        using var timeguard = CreateTimeGuard(options, member, line);

        int count = 0;
        while (true)
        {
            try
            {
                return await func(cancellationToken);
            }
            catch (Exception ex)
            {
                if (!await HandleExceptionAsync(ex, count, options, cancellationToken))
                {
                    throw new SqlUnresolvedException("Could not resolve sql exception", ex);
                }
            }
            count += 1;
        }
    }
}
