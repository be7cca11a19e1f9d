/*
 * Holds settings for retrying SQL work: which SQL Server error numbers count as retryable, whether
 * concurrency errors are retried, and an optional count, duration guard, logger and delay
 * algorithm. Each With or For method returns a changed copy through a record with-expression and
 * leaves the receiver as it was. Calls can therefore be chained, as the presets do with new
 * SqlRetryOptions().ForErrors(1205).ForConcurrency().
 */
using Microsoft.Extensions.Logging;
using Platform.Delays;

namespace Platform.Sql;

public record SqlRetryOptions(int? RetryCount = default, TimeSpan? DurationGuard = default, ILogger? Logger = default, IDelayAlgorithm? Delay = default)
{
    public const int UniqueIndexViolation = 2601;
    public const int UniqueConstraintViolation = 2627;
    public const int DeadlockDetected = 1205;
    public const int SystemVersionConcurrencyError = 13535;

    public static SqlRetryOptions Deadlock = new SqlRetryOptions().ForErrors(DeadlockDetected);
    public static SqlRetryOptions Concurrency = new SqlRetryOptions().ForErrors(SystemVersionConcurrencyError).ForConcurrency();
    public static SqlRetryOptions DeadlockAndConcurrency = new SqlRetryOptions().ForErrors(DeadlockDetected, SystemVersionConcurrencyError).ForConcurrency();
    public static SqlRetryOptions All = new SqlRetryOptions().ForErrors(DeadlockDetected, SystemVersionConcurrencyError, UniqueIndexViolation, UniqueConstraintViolation).ForConcurrency();
    public static SqlRetryOptions Default = new SqlRetryOptions();

    public bool RetryConcurrency { get; set; }

    /// <summary>
    /// The default holds both unique-key errors and deadlock. ForErrors replaces the whole array
    /// rather than adding to it, so the Deadlock preset retries only 1205.
    /// </summary>
    public int[] RetryErrorCodes { get; set; } = {UniqueIndexViolation, UniqueConstraintViolation, DeadlockDetected};

    public SqlRetryOptions WithLogger(ILogger logger) => this with {Logger = logger};

    public SqlRetryOptions WithDurationGuard(TimeSpan? duration) => this with {DurationGuard = duration};

    public SqlRetryOptions WithDelay(IDelayAlgorithm delay) => this with {Delay = delay};

    public SqlRetryOptions WithRetryCount(int? retryCount) => this with {RetryCount = retryCount};

    public SqlRetryOptions ForErrors(params int[] errors) => this with {RetryErrorCodes = errors};

    public SqlRetryOptions ForConcurrency(bool concurrency = true) => this with {RetryConcurrency = concurrency};
}
