/*
 * Keeps an ambient string-to-string context in an AsyncLocal that follows the current async flow,
 * and also acts as a plain name-to-object dictionary for per-call log data. Static Set and Get
 * read and replace the ambient map. An instance from Create records each ambient value before
 * overwriting it, so that Dispose can put those values back.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Threading;

namespace Platform.Logging;

public class LoggerContext : Dictionary<string, object>, ILoggerContext, IDisposable
{
    private static readonly AsyncLocal<IReadOnlyDictionary<string, string>> LogContext = new AsyncLocal<IReadOnlyDictionary<string, string>>();

    private IDictionary<string, string> Cache;

    private HashSet<string> SetNames;

    public LoggerContext()
    {
    }

    public LoggerContext(ILoggerContext other)
	{
		if (other == null)
		{
			return;
		}

		foreach (var item in other)
		{
			this[item.Key] = item.Value;
		}
	}

	public LoggerContext(params object[] arguments)
	{
		// Arguments are read as key, value pairs, with each key converted through ToString; an odd
		// trailing argument is ignored.
		for (var a = 0; a < arguments.Length / 2; a++)
		{
			this[arguments[a * 2].ToString()] = arguments[a * 2 + 1];
		}
	}

	public static void Set(string name, object value = null, LogLevel? level = null)
	{
		var previousLogContext = LogContext.Value;

		// Copies rather than mutates, so flows that already captured the previous dictionary keep
		// seeing it unchanged.
		IDictionary<string, string> logContext = previousLogContext != null ? new Dictionary<string, string>(previousLogContext) : new Dictionary<string, string>();

		if (value == null)
		{
			logContext.Remove(name);
		}
		else
		{
			logContext[name] = value.ToString();
		}

		// A context emptied by removals is stored as null, so Get returns null instead of an empty
		// map.
		LogContext.Value = logContext.Count == 0 ? null : (IReadOnlyDictionary<string, string>)logContext;
    }
    
	public static IReadOnlyDictionary<string, string> Get()
	{
        return LogContext.Value;
    }

	/// <summary>
	/// Only instances made here have Cache and SetNames set; the instance Set needs both.
	/// </summary>
	public static LoggerContext Create()
	{
		return new LoggerContext { Cache = new Dictionary<string, string>(), SetNames = new HashSet<string>() };
	}

    public void Set(string name, object value = null)
    {
        string oldvalue;
        // Only the first Set of a name by this instance saves the prior ambient value, so repeated
        // Sets still restore the value from before this instance touched it.
        if (!SetNames.Contains(name) && Get()?.TryGetValue(name, out oldvalue) == true)
        {
            Cache[name] = oldvalue;
        }
        Set(name, value, null);
        if (!SetNames.Contains(name))
        {
            SetNames.Add(name);
        }
    }

    public void Dispose()
	{
		// Restore values...
		if (SetNames != null)
		{
			foreach(var name in SetNames)
			{
                string oldvalue;
                // Names with no saved prior value get null, which removes them. For example,
                // ambient {User=a} followed by Set(User,b) and Set(Req,1) is back to {User=a}
                // after Dispose.
                Set(name, Cache?.TryGetValue(name, out oldvalue) == true ? oldvalue : null, null);
			}
		}
    }
}
