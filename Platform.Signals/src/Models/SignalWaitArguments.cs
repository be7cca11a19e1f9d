namespace Platform.Signals.Models
{
    /// <summary>
    /// Signal wait arguments
    /// </summary>
    /// <typeparam name="TEventArgs">Event arguments type</typeparam>
    /// <typeparam name="TResult">Result type</typeparam>
    public class SignalWaitArguments<TEventArgs, TResult>
    {
        /// <summary>
        /// Constructs a wait argument collection
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="argument">Event argument</param>
        /// <param name="cancellationToken">Cancellation token</param>
        internal SignalWaitArguments(object sender, TEventArgs argument, CancellationToken cancellationToken)
        {
            // This constructor describes an event that has already arrived, so FirstCheck is
            // false.
            Sender = sender;
            ArgumentValue = argument;
            CancellationToken = cancellationToken;
            FirstCheck = false;
        }
        /// <summary>
        /// Constructs a wait argument collection
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        internal SignalWaitArguments(CancellationToken cancellationToken)
        {
            // Used before any event arrives: no sender or argument yet, and FirstCheck marks this
            // as the initial check.
            Sender = null;
            ArgumentValue = default;
            CancellationToken = cancellationToken;
            FirstCheck = true;
        }
        /// <summary>
        /// Event sender
        /// </summary>
        public object Sender { get; }
        /// <summary>
        /// Event argument
        /// </summary>
        public TEventArgs Argument => ArgumentValue;
        /// <summary>
        /// Event argument
        /// </summary>
        private readonly TEventArgs ArgumentValue;
        /// <summary>
        /// Cancellation token
        /// </summary>
        public CancellationToken CancellationToken { get; }
        /// <summary>
        /// First check indicator
        /// </summary>
        public bool FirstCheck { get; }
        /// <summary>
        /// Check if event waited
        /// </summary>
        public bool IsFinished { get; private set; }
        /// <summary>
        /// Returns a result
        /// </summary>
        public TResult Result { get; private set; }
        /// <summary>
        /// Sets a result
        /// </summary>
        /// <param name="result">Result to set</param>
        public void SetResult(TResult result)
        {
            // IsFinished is set before Result, so a reader seeing IsFinished true on another
            // thread has no guarantee of seeing Result; both plain setters give no ordering.
            IsFinished = true;
            Result = result;
        }
    }
}
