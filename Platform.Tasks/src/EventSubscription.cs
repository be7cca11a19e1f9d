/*
 * Ties a caller's subscribe and unsubscribe pair to an IDisposable: the constructor subscribes one
 * delegate and Dispose unsubscribes that same stored instance. Four subscription classes cover
 * plain and async handlers, with and without typed arguments, and the typed ones can wrap the
 * handler in a filter. Each queue subclass overrides Handler to push the arguments into an
 * AsyncQueue, and its Dispose unsubscribes before disposing the queue.
 */
namespace Platform.Tasks;

internal class EventQueue : EventSubscription
{
	/// <summary>
	/// Property initializers run before the base constructor, so the queue exists even if subscribe
	/// raises the event at once.
	/// </summary>
	public AsyncQueue<EventArgs> Queue { get; } = new();

	public EventQueue(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
	: base(subscribe, unsubscribe) { }

	protected override void Handler(object sender, EventArgs args)
	=> Queue.Enqueue(args);

	public override void Dispose()
	{
		base.Dispose();
		// Unsubscribing first means later raises no longer reach Handler once the queue is
		// disposed.
		Queue.Dispose();
	}
}

internal class EventQueue<TEventArgs> : EventSubscription<TEventArgs>
{
	public AsyncQueue<TEventArgs> Queue { get; } = new();

	public EventQueue(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter = null)
	: base(subscribe, unsubscribe, filter) { }


	protected override void Handler(object sender, TEventArgs args)
	=> Queue.Enqueue(args);

	public override void Dispose()
	{
		base.Dispose();
		Queue.Dispose();
	}
}


internal class AsyncEventQueue : AsyncEventSubscription
{
	public AsyncQueue<EventArgs> Queue { get; } = new();

	public AsyncEventQueue(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe)
	: base(subscribe, unsubscribe) { }

	protected override Task Handler(object sender, CancellationToken cancellationToken)
	{
		// The untyped async event carries no arguments, so EventArgs.Empty marks each occurrence;
		// the completed task lets the raiser's await end without waiting for a reader.
		Queue.Enqueue(EventArgs.Empty);
		return Task.CompletedTask;
	}

	public override void Dispose()
	{
		base.Dispose();
		Queue.Dispose();
	}
}

internal class AsyncEventQueue<TEventArgs> : AsyncEventSubscription<TEventArgs>
{
	public AsyncQueue<TEventArgs> Queue { get; } = new();

	public AsyncEventQueue(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter = null)
	: base(subscribe, unsubscribe, filter) { }


	protected override Task Handler(object sender, TEventArgs args, CancellationToken cancellationToken)
	{
		Queue.Enqueue(args);
		return Task.CompletedTask;
	}

	public override void Dispose()
	{
		base.Dispose();
		Queue.Dispose();
	}
}


internal class EventSubscription : IDisposable
{
	readonly Action<EventHandler>	Unsubscribe;
	readonly EventHandler			Callback;

	public EventSubscription(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, EventHandler? callback = null)
	{
		Unsubscribe	= unsubscribe;
		// Handler is virtual, so this delegate calls the subclass override; with neither a
		// callback nor an override, raising the event throws NotImplementedException.
		Callback	= callback ?? Handler;

		subscribe(Callback);
	}



	virtual protected void Handler(object sender, EventArgs args)
	=> throw new NotImplementedException();

	virtual public void Dispose()
	{
		Unsubscribe(Callback);
	}
}

internal class EventSubscription<TEventArgs> : IDisposable
{
	readonly Action<EventHandler<TEventArgs>>	Unsubscribe;
	readonly EventHandler<TEventArgs>			Callback;

	public EventSubscription(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter, EventHandler<TEventArgs>? callback = null)
	{
		Unsubscribe	= unsubscribe;
		// The parameter is reassigned so the filter lambda captures the resolved handler rather
		// than the possibly null argument.
		callback	= callback ?? Handler;
		// With a filter, the wrapper is what gets subscribed and stored, so events failing the
		// filter never reach the handler and Dispose unsubscribes the wrapper, not the original
		// handler.
		Callback	= filter is null ? callback : new EventHandler<TEventArgs>((s, e) => { if (filter(e)) callback!(s, e); });

		subscribe(Callback);
	}



	virtual protected void Handler(object sender, TEventArgs args)
	=> throw new NotImplementedException();

	virtual public void Dispose()
	{
		Unsubscribe(Callback);
	}
}


internal class AsyncEventSubscription : IDisposable
{
	readonly Action<AsyncEventHandler>	Unsubscribe;
	readonly AsyncEventHandler			Callback;

	public AsyncEventSubscription(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, AsyncEventHandler? callback = null)
	{
		Unsubscribe	= unsubscribe;
		Callback	= callback ?? Handler;

		subscribe(Callback);
	}



	virtual protected Task Handler(object sender, CancellationToken cancellationToken)
	=> throw new NotImplementedException();


	virtual public void	Dispose()
	{
		Unsubscribe(Callback);
	}
}


internal class AsyncEventSubscription<TEventArgs> : IDisposable
{
	readonly Action<AsyncEventHandler<TEventArgs>>	Unsubscribe;
	readonly AsyncEventHandler<TEventArgs>			Callback;

	public AsyncEventSubscription(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter, AsyncEventHandler<TEventArgs>? callback = null)
	{
		Unsubscribe	= unsubscribe;
		callback	= callback ?? Handler;
		// Filtered-out events get a completed task, so an awaiting raiser moves on immediately.
		Callback	= filter is null ? callback : new ((s, e, c) => filter(e) ? callback!(s, e, c) : Task.CompletedTask);

		subscribe(Callback);
	}



	virtual protected Task Handler(object sender, TEventArgs args, CancellationToken cancellationToken)
	=> throw new NotImplementedException();

	virtual public void Dispose()
	{
		Unsubscribe(Callback);
	}
}
