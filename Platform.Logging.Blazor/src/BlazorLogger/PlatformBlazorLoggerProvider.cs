/*
 * Writes batches of log messages to the browser console through synchronous JS interop. Each
 * message becomes a collapsed console group. The group's title is the shortened category, styled
 * by log level, followed by the first line of the message. Inside it come a gray details line and,
 * when there is an exception, nested groups for that exception and its inner exceptions.
 * CreateLoggerImplementation hands out loggers bound to this provider, and WriteMessages is the
 * override through which their messages reach the console.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Platform.Logging.BlazorLogger
{
	[ProviderAlias("Blazor")]
	public class PlatformBlazorLoggerProvider : PlatformBatchLoggerProvider<PlatformBlazorLoggerOptions>
	{
		/// <summary>
		/// Every console call below is a blocking InvokeVoid on this in-process runtime.
		/// </summary>
		private readonly IJSInProcessRuntime JsRuntime;

		public PlatformBlazorLoggerProvider(IConfiguration configuration, IJSInProcessRuntime runtime)
			: base (configuration)
		{
			this.JsRuntime = runtime;
		}

		protected override string SectionName => "Blazor";

		protected override PlatformBatchLogger<PlatformBlazorLoggerOptions> CreateLoggerImplementation(string categoryName)
		{
			return new PlatformBlazorLogger(this, categoryName);
		}

		/// <summary>
		/// Opens one collapsed group per exception. Entries of Type LoggerDetails with message
		/// "Details:" or "Context:" get those short titles, and all others show type and message.
		/// Inner exceptions are recursed into before the group closes, so they nest inside it.
		/// </summary>
		private void WriteException(PlatformBatchLoggerExceptionDetails exception)
		{
			object[] exceptionMessage;
			if (exception.Type == "LoggerDetails" && exception.Message == "Details:")
			{
				JsRuntime.InvokeVoid("console.groupCollapsed", "Details");
				exceptionMessage = exception.StackTrace;
				// Because StackTrace is passed as the params array itself, each element becomes a
				// separate console.log argument rather than one array.
				JsRuntime.InvokeVoid("console.log", exceptionMessage);
			}
			else if (exception.Type == "LoggerDetails" && exception.Message == "Context:")
			{
				JsRuntime.InvokeVoid("console.groupCollapsed", "Context");
				exceptionMessage = exception.StackTrace;
				JsRuntime.InvokeVoid("console.log", exceptionMessage);
			}
			else
			{
				JsRuntime.InvokeVoid("console.groupCollapsed", $"Exception {exception.Type} {exception.Message}");
				exceptionMessage = exception.StackTrace;
				JsRuntime.InvokeVoid("console.log", exceptionMessage);
			}
			if (exception.InnerExceptions != null)
			{
				foreach(var inner in exception.InnerExceptions)
				{
					WriteException(inner);
				}
			}
			// This must come after the recursion, or inner groups would appear beside this one
			// instead of inside it.
			JsRuntime.InvokeVoid("console.groupEnd");
		}

		protected override void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages)
		{
			foreach (var message in messages)
			{
				// Cuts the category to a short name: for example, "App.Services.Cache<User>" is
				// trimmed to "App.Services.Cache<User", cut at '<' to "App.Services.Cache", cut at
				// the last '.' to ".Cache", and trimmed to "Cache". A null category gives an empty
				// string.
				var category = message.Category?.TrimEnd(')', '.', '(', ' ', '<', '>') ?? string.Empty;
				var index = category.IndexOf('<');
				category = index == -1 ? category : category.Substring(0, index);
				index = category.LastIndexOf('.');
				category = index == -1 ? category : category.Substring(index);
				category = category.Trim(')', '.', '(', ' ', '<', '>');
				// Only the first line of the message is shown in the title. A null message gives
				// index -1 and msg null, which becomes empty at the console call.
				index = message.Message?.IndexOfAny(new char[] {'\r','\n'}) ?? -1;
				var msg = index == -1 ? message.Message : message.Message.Substring(0, index);
				if (!string.IsNullOrWhiteSpace(message.EventName))
				{
					msg = $"{message.EventName} {msg}";
				}
				var logLevel = message.GetLogLevelString();
				// The %c marker makes the GetFormat style apply to the category, and msg follows
				// as a separate argument.
				JsRuntime.InvokeVoid("console.groupCollapsed", "%c" + category, GetFormat(message.LogLevel), msg?.Trim() ?? string.Empty);
				var details = $"{message.Timestamp:HH:mm:ss.fffff} {logLevel} {message.EventId:00000} [{message.EventName}] {message.Category}";
				JsRuntime.InvokeVoid("console.log", "%c" + details, "background:white; color:gray; font-weight:lighter;");

				if (message.Exception != null)
				{
					WriteException(message.Exception);
				}
				// Closes the message group only after any exception groups, so they stay nested
				// under it.
				JsRuntime.InvokeVoid("console.groupEnd");
			}
		}

		/// <summary>
		/// Trace, None and any other value fall to the default gray style.
		/// </summary>
		private static string GetFormat(LogLevel logLevel)
		{
			switch (logLevel)
			{
				case LogLevel.Critical: return "background:red; color:white; padding:0px 2px; border-radius:2px; font-weight:bold; border-style:solid; border-width:1px; border-color:black; margin:-4px 0px";
				case LogLevel.Error: return "background:red; color:black; padding:0px 2px; border-radius:2px; font-weight:bold; border-style:solid; border-width:1px; border-color:gray; margin:-4px 0px";
				case LogLevel.Warning: return "background:orange; color:black; padding:0px 2px; border-radius:2px; font-weight:bold; border-style:solid; border-width:1px; border-color:gray; margin:-4px 0px";
				case LogLevel.Information: return "background:white; color:black; padding:0px 2px; border-radius:3px; font-weight:normal; border-style:solid; border-width:1px; border-color:gray; margin:-4px 0px";
				case LogLevel.Debug: return "background:white; color:black; padding:0px 2px; border-radius:2px; font-weight:lighter;";
				default: return "background:white; color:gray; padding:0px 2px; border-radius:2px; font-weight:lighter;";
			}
		}
	}
}
