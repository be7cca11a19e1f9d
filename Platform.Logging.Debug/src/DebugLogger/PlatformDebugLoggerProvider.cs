/*
 * Formats each log message as a short text entry and writes it to the debugger output through
 * System.Diagnostics.Debug. The provider creates one PlatformDebugLogger per category name and
 * names "Debug" as its section. WriteMessages reads the provider options once per call, then
 * builds and writes each entry in turn.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;

namespace Platform.Logging.DebugLogger
{
	[ProviderAlias("Debug")]
	public class PlatformDebugLoggerProvider : PlatformBatchLoggerProvider<PlatformDebugLoggerOptions>
	{
		public PlatformDebugLoggerProvider(IConfiguration configuration) : base(configuration)
		{
		}

		protected override string SectionName => "Debug";

		protected override PlatformBatchLogger<PlatformDebugLoggerOptions> CreateLoggerImplementation(string categoryName)
		{
			return new PlatformDebugLogger(this, categoryName);
		}

		protected override void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages)
		{
			// Categories are shown unless the option is explicitly false.
			bool showCategories = ProviderOptions?.ShowCategoryInformation ?? true;
			int? maximumDetailSize = ProviderOptions?.MaximumDetailSize ?? LoggingOptions.MaximumDetailSize;

			foreach (var message in messages)
			{
				// Only the first line of the message is kept: "Start\r\nmore" gives p = 5 and
				// prints "Start", while a null message gives -1.
				int p = message.Message?.IndexOfAny(new[] { '\r', '\n' }) ?? -1;
				string logLevel = message.GetLogLevelString();
				StringBuilder sb = new StringBuilder();

				sb.AppendFormat("{0} {1:HH:mm:ss.fffff} {2}", logLevel, message.Timestamp, p == -1 ? message.Message : message.Message.Substring(0, p));
				sb.AppendLine();

				if (showCategories)
				{
					sb.AppendFormat("     {0:00000} [{1}] {2}", message.EventId, message.EventName, message.Category);
					sb.AppendLine();
				}

				if (message.Exception != null)
				{
					// Exception text is indented to line up with the category line.
					sb.Append(message.Exception.ToText("     ", maximumDetailSize));
				}

				System.Diagnostics.Debug.Write(sb.ToString());
			}
		}
	}
}
