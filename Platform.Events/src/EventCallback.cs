#pragma warning disable CS0067 // The event is never used
#pragma warning disable IDE0060 // Remove unused parameter.

using System.Threading;
using System.Threading.Tasks;

namespace Platform
{
    using Platform.Events;

    /// <summary>
    /// This is a struct, so every copy carries its own handler list. Handlers added through a copy
    /// (a by-value parameter, a local, or a readonly field) never reach the original. Register on
    /// the stored instance itself.
    /// </summary>
    public struct EventCallback
    {
        /// <summary>Represents the method to invoke when any event handling code calls the <see cref="InvokeAsync" /> method.</summary>
        public event AsyncEventHandler? Event;

        /// <summary>Adds the given delegate as an event handler for the <see cref="Event" /> event.</summary>
        /// <param name="handler">The target event delegate.</param>
        public void AddHandler(AsyncEventHandler handler)
        {
            // Adding the same delegate twice registers it twice, so it runs twice per invoke. The
            // default value of this struct starts with no handlers.
            Event += handler;
        }

        /// <summary>Removes the given delegate as an event handler for the <see cref="Event" /> event.</summary>
        /// <param name="handler">The event delegate to remove.</param>
        public void RemoveHandler(AsyncEventHandler handler)
        {
            // Only the last matching registration is removed. A handler that was never added
            // leaves the list unchanged.
            Event -= handler;
        }

        /// <summary>If the event has event handlers, this method invokes them all. If the event has no event handlers, no methods are called.</summary>
        /// <param name="sender">The object that raises the event.</param>
        /// <param name="cancellationToken">A token to cancel an operation.</param>
        /// <returns>A task that represents the asynchronous invoke operation.</returns>
        public Task InvokeAsync(object? sender, CancellationToken cancellationToken = default)
        {
            // This reads the handler list from this copy of the struct as it is when the call is
            // made.
            return Event.InvokeAsync(sender, cancellationToken);
        }
    }

    /// <summary>
    /// This struct has the same value-copy rule as the non-generic EventCallback. A handler added
    /// to a copy is lost to the original.
    /// </summary>
    public struct EventCallback<TArgs>
    {
        /// <summary>Represents the method to invoke when any event handling code calls the <see cref="InvokeAsync" /> method.</summary>
        public event AsyncEventHandler<TArgs>? Event;

        /// <summary>Adds the given delegate as an event handler for the <see cref="Event" /> event.</summary>
        /// <param name="handler">The target event delegate.</param>
        public void AddHandler(AsyncEventHandler<TArgs> handler)
        {
            Event += handler;
        }

        /// <summary>Removes the given delegate as an event handler for the <see cref="Event" /> event.</summary>
        /// <param name="handler">The event delegate to remove.</param>
        public void RemoveHandler(AsyncEventHandler<TArgs> handler)
        {
            Event -= handler;
        }

        /// <summary>If the event has event handlers, this method invokes them all. If the event has no event handlers, no methods are called.</summary>
        /// <param name="sender">The object that raises the event.</param>
        /// <param name="args">Event arguments to pass to event handlers.</param>
        /// <param name="cancellationToken">A token to cancel an operation.</param>
        /// <returns>A task that represents the asynchronous invoke operation.</returns>
        public Task InvokeAsync(object? sender, TArgs args, CancellationToken cancellationToken = default)
        {
            return Event.InvokeAsync(sender, args, cancellationToken);
        }
    }
}
