/*
 * Task helpers: one turns a null task into a completed one, and one races tasks until a result
 * passes a test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform;

public static class TaskEx
{
	public static Task CompleteIfNull(this Task? task)
	{
		return task ?? Task.CompletedTask;
	}

	/// <summary>
	/// Returns true as soon as a finished task's result satisfies condition. In every case the
	/// token source is cancelled; cancellation exceptions are swallowed, but other faults
	/// propagate.
	/// </summary>
	public static async Task<Boolean> WhenAnyResult<TResult>(this IEnumerable<Task<TResult>> tasks, Func<TResult, Boolean> condition, CancellationTokenSource cancelation)
	{
		var remainingTasks = new HashSet<Task<TResult>>(tasks);
		var success = false;

		try
		{
			while (remainingTasks.Any() && !success)
			{
				// Tasks are checked in the order they finish; a faulted task throws when it is
				// awaited.
				var task = await Task.WhenAny(remainingTasks);
				remainingTasks.Remove(task);
				if (condition(await task))
					success = true;
			}

			cancelation.Cancel();
			// The unfinished tasks are awaited after cancelling, and those that stop with
			// OperationCanceledException end in the catch below.
			await Task.WhenAll(remainingTasks.ToList());
		}
		catch (OperationCanceledException)
		{
			DebugExtensions.WriteLine("Task[] WhenAnyResult was Canceled with result {0}", success);
		}
		finally
		{
			cancelation.Cancel();
		}

		return success;
	}
}
