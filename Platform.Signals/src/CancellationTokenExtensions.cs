/*
 * Combines a caller's token and a timeout into one token, running one callback on cancellation and
 * another on the timeout. The two callbacks are registered separately, so when both events occur,
 * both run.
 */
namespace Platform.Signals;

internal static class CancellationTokenExtensions
{
    /// <summary>
    /// Runs onCancel when the token is cancelled and onTimeout when the timeout passes first; the
    /// returned object's token trips on either. Disposing it ends both.
    /// </summary>
    public static CancellationCallbackWithTimeout CreateCallbackWithTimeout(this CancellationToken cancellationToken, TimeSpan timeout, Action onCancel, Action onTimeout)
        => new(cancellationToken, timeout, onCancel, onTimeout);
}

internal sealed class CancellationCallbackWithTimeout : IDisposable
{
    private readonly CancellationTokenSource TimeoutSource;
    private readonly CancellationTokenSource Source;
    private readonly CancellationTokenRegistration CancelRegistration;
    private readonly CancellationTokenRegistration TimeoutRegistration;

    public CancellationCallbackWithTimeout(CancellationToken cancellationToken, TimeSpan timeout, Action onCancel, Action onTimeout)
    {
        // The timeout starts counting here, at construction.
        TimeoutSource = new CancellationTokenSource(timeout);
        Source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, TimeoutSource.Token);
        CancelRegistration = cancellationToken.Register(onCancel);
        TimeoutRegistration = TimeoutSource.Token.Register(onTimeout);
    }

    public CancellationToken CancellationToken => Source.Token;

    /// <summary>
    /// Unregistering first stops the callbacks before their sources are disposed.
    /// </summary>
    public void Dispose()
    {
        CancelRegistration.Dispose();
        TimeoutRegistration.Dispose();
        Source.Dispose();
        TimeoutSource.Dispose();
    }
}
