/*
 * Base for scoped initializer tasks: the IInitializeTask members are explicit and forward to
 * protected virtual members (Order defaults to 100, Name and Dependencies to null), so a subclass
 * sets them by overriding those members and supplies only its work in the abstract RunAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;

namespace Platform.Hosting
{
    /// <summary>
    /// The InitializeTask
    /// </summary>
    [Scoped(null)]
    [ServiceAlias<IInitializeTask>]
    [GenerateService<ILogger>("MyLogger", false)]
    [GenerateService<ILogger>(PropertyAccessibility.Protected, null, false)]
    public abstract partial class InitializeTask : IInitializeTask
    {
        /// <summary>
        /// Gets Order
        /// </summary>
        protected virtual int Order { get; } = 100;

        /// <summary>
        /// Callers reach Order only through the interface.
        /// </summary>
        int IInitializeTask.Order => Order;

        /// <summary>
        /// Gets Name
        /// </summary>
        protected virtual string? Name => null;

        string? IInitializeTask.Name => Name;

        /// <summary>
        /// Gets Dependencies
        /// </summary>
        protected virtual string[]? Dependencies => null;

        string[]? IInitializeTask.Dependencies => Dependencies;

        /// <summary>
        /// Calls RunAsync
        /// </summary>
        async Task IInitializeTask.RunAsync(CancellationToken cancellationToken)
        {
            // A null Name concatenates as empty, logging just the prefix; a null MyLogger skips
            // logging.
            MyLogger?.Debug("Run Initializer Task " + Name);
            // Exceptions and cancellation from the subclass propagate unchanged to the caller.
            await RunAsync(cancellationToken);
        }

        /// <summary>
        /// Runs task
        /// </summary>
        protected abstract Task RunAsync(CancellationToken cancellationToken);
    }
}
