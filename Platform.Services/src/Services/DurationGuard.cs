/*
 * Times a block used in a using scope. On Dispose, if the block ran longer than the given
 * duration, it logs a warning with the calling member, its line, and a stack trace passed through
 * FilterStackTrace with the "System." and "Microsoft." prefixes.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Services
{
	public class DurationGuard : IDisposable
	{
		private readonly ILogger Logger;
		private readonly TimeSpan? Duration;
		private readonly Stopwatch Stopwatch;
		private readonly string MemberName;
		private readonly int MemberLine;

		public DurationGuard(TimeSpan? duration, ILogger logger, [CallerMemberName] string member = null, [CallerLineNumber] int line = 0)
		{
			Logger = logger;
			Duration = duration;
			MemberName = member;
			MemberLine = line;

			// A null or non-positive duration, or a missing logger, starts no stopwatch, so
			// Dispose does nothing.
			if (duration != null && logger != null && duration.Value > TimeSpan.Zero)
				Stopwatch = Stopwatch.StartNew();
		}

		public void Dispose()
		{
			if (Stopwatch == null)
				return;

			var elapsed = Stopwatch.Elapsed;

			if (elapsed > Duration)
			{
				var text = $"{MemberName}:{MemberLine} action took a long time to complete. {elapsed}";
				var stack = new StackTrace(0, true).ToString().FilterStackTrace("System.", "Microsoft.");
				Logger.Warning(new LoggerDetails(string.Join("\n", stack)), text);
			}

			Stopwatch.Stop();
		}
	}
}
