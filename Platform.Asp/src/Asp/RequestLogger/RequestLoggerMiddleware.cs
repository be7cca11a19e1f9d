/*
 * Logs every incoming HTTP request when it finishes, with its timing and connection details, and
 * with its headers and bodies when the options ask for them. Invoke numbers the request and opens
 * a logger context. When bodies are enabled, it wraps the request and response streams while the
 * next delegate runs, then reads the captured text. LogRequestAsync runs from a finally block, so
 * requests that throw are logged too. It builds a request and response transcript and picks a log
 * level from the error or the status class. Options are read through the monitor at each use, so
 * changes apply to later requests.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Platform.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Platform.Memory;
using Platform.Services;

namespace Platform.Asp.RequestLogger;

public class RequestLoggerMiddleware
{
	/// <summary>
	/// Names are matched without regard to case, and their values are logged as *** unless
	/// IncludeSensitiveData is set.
	/// </summary>
	private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
	{
		"Authorization", "Proxy-Authorization", "Cookie", "Set-Cookie"
	};

	private readonly ILogger Logger;
	private readonly RequestDelegate NextDelegateAsync;
	private readonly IStopwatchService StopwatchService;
	private readonly IOptionsMonitor<RequestLoggerOptions> LoggingOptions;
	private readonly IMemoryPool<byte> MemoryPool;

	/// <summary>
	/// Shared by all requests. Interlocked gives each concurrent request its own number, starting
	/// at 1.
	/// </summary>
	private ulong RequestCount;

	public RequestLoggerMiddleware(RequestDelegate next, ILogger<RequestLoggerMiddleware> logger, IStopwatchService stopwatchService, IMemoryPool<byte> pool, IOptionsMonitor<RequestLoggerOptions> loggingOptions)
	{
		Logger = logger;
		MemoryPool = pool;
		NextDelegateAsync = next;
		StopwatchService = stopwatchService;
		LoggingOptions = loggingOptions;
	}

	/// <summary>Called asynchronously to handle a request.</summary>
	public async Task Invoke(HttpContext context)
	{
		// LogRequestAsync subtracts this reading from a later one to get the duration.
		var start = StopwatchService.Elapsed;
		var count = Interlocked.Increment(ref RequestCount);
		Exception? error = null;

		string? requestBody = null;
		string? responseBody = null;

		using var lc = LoggerContext.Create();
		lc.Set("HttpInCount", count);
		lc.Set("HttpInMethod", context.Request?.Method);
		lc.Set("HttpInUrl", context.Request?.GetEncodedUrl());
		lc.Set("HttpInConnectionId", context.Connection?.Id ?? string.Empty);
		Logger.Trace($"HTTP IN {count} {context.Request?.Method ?? "NONE"} {context.Request?.GetDisplayUrl()}");

		try
		{
			if (LoggingOptions.CurrentValue.IncludeHttpBody)
			{
				// NOTE: we need wrap the streams around the original ones, as else we hang the original by
				// NOTE: setting the stream to null which is not allowed! By wrapping it, we can still set it
				// NOTE: to null, but will only affects the wrapped one.

				using (var requestStream = new RequestLoggerStream(context, MemoryPool, LoggingOptions.CurrentValue.MaxRequestBodySize))
				using (var responseStream = new ResponseLoggerStream(context, MemoryPool, LoggingOptions.CurrentValue.MaxResponseBodySize))
				{
					await NextDelegateAsync(context);
					// Read after the whole pipeline has finished but inside the using blocks,
					// while both wrappers are still alive.
					requestBody = requestStream.GetBody();
					responseBody = responseStream.GetBody();
				}
			}
			else
			{
				await NextDelegateAsync(context);
			}
		}
        catch (Exception ex)
        {
			error = ex;
			// The exception is rethrown unchanged, and the finally block logs it at error level.
			throw;
        }
        finally
		{
			// Runs on success and on failure alike. requestBody and responseBody stay null if the
			// pipeline threw, or if bodies are disabled.
			await LogRequestAsync(context, count, start, error, requestBody, responseBody);
		}
	}

    private string FormatHeaderValue(KeyValuePair<string, StringValues> header)
    {
	    if (!LoggingOptions.CurrentValue.IncludeSensitiveData && SensitiveHeaders.Contains(header.Key))
		    return "***";

	    return header.Value.ToString();
    }

    private async Task LogRequestAsync(HttpContext context, ulong count, TimeSpan start, Exception? error, string? requestBody, string? responseBody)
    {
        // Any failure while building or writing the log entry is swallowed, so logging cannot
        // replace the request's own result or exception.
        try
		{
	        // Example: a start reading of 1.2 s and a current reading of 1.5 s give 0.3 s, which
	        // is used in both the title and the context.
	        var elapsed = StopwatchService.Elapsed - start;

			var title = $"HTTP IN {count} {elapsed} {context.Request?.Method ?? "NONE"} {context.Request?.GetDisplayUrl()} => {context.Response?.StatusCode ?? 0}";
			var lcContext = new LoggerContext {
	            ["HttpInConnectionId"] = context.Connection?.Id,
	            ["HttpInLocalAddress"] = $"{context.Connection?.LocalIpAddress}:{context.Connection?.LocalPort}",
	            ["HttpInRemoteAddress"] = $"{context.Connection?.RemoteIpAddress}:{context.Connection?.RemotePort}",
	            ["HttpInRequestProtocol"] = context.Request?.Protocol,
	            ["HttpInRequestContentType"] = context.Request?.ContentType,
	            ["HttpInRequestContentLength"] = context.Request?.ContentLength,
	            ["HttpInResponseStatusCode"] = context.Response?.StatusCode,
	            ["HttpInResponseContentType"] = context.Response?.ContentType,
	            ["HttpInResponseContentLength"] = context.Response?.ContentLength,
	            ["HttpInResponseDuration"] = elapsed
	        };

	        var sb = new StringBuilder();

	        // The ==> and <== markers are written only when a body or headers will follow them.
	        // Otherwise the transcript stays empty and only the title is logged.
	        if (requestBody != null || responseBody != null || LoggingOptions.CurrentValue.IncludeHttpHeaders)
				sb.AppendLine($"==> {context.Request?.Method} {context.Request?.GetEncodedUrl()}");

	        if (context.Request?.Headers != null && LoggingOptions.CurrentValue.IncludeHttpHeaders)
	            foreach (var header in context.Request.Headers)
	                sb.AppendLine($"{header.Key}: {FormatHeaderValue(header)}");

	        if (requestBody != null)
	        {
		        // A form's fields, such as a sign-in password, are masked like the sensitive headers.
		        if (!LoggingOptions.CurrentValue.IncludeSensitiveData && context.Request?.HasFormContentType == true)
			        requestBody = "***";
		        sb.AppendLine(requestBody);
		        // Adds a blank line after the body unless it already ends with a newline.
		        if (!requestBody.EndsWith(Environment.NewLine))
			        sb.AppendLine();
	        }

	        // Puts a blank line between the request half and the response half.
	        if (sb.Length > 0)
		        sb.AppendLine();

	        if (requestBody != null || responseBody != null || LoggingOptions.CurrentValue.IncludeHttpHeaders)
		        sb.AppendLine($"<== {context.Response?.StatusCode}");

	        if (context.Response?.Headers != null && LoggingOptions.CurrentValue.IncludeHttpHeaders)
	            foreach (var header in context.Response.Headers)
			        sb.AppendLine($"{header.Key}: {FormatHeaderValue(header)}");

	        if (responseBody != null)
	        {
		        sb.AppendLine(responseBody);
		        if (!responseBody.EndsWith(Environment.NewLine))
			        sb.AppendLine();
	        }

	        // An exception always logs at error level, whatever status code was set.
	        if (error != null)
	        {
		        if (sb.Length > 0)
			        Logger.Error(lcContext, new LoggerDetails(sb.ToString(), error), title);
				else
					Logger.Error(lcContext, new LoggerDetails(sb.ToString(), error), title);
			}
	        else switch ((context.Response?.StatusCode ?? 0) / 100)
	        {
		        // The status class is the hundreds digit. For example, 302 / 100 = 3 logs at
		        // trace, 2xx logs at information, and 4xx, 5xx or a missing response (0) falls to
		        // warning.
		        case 1:
		        case 3:
			        if (sb.Length > 0)
				        Logger.Trace(lcContext, title, sb.ToString());
			        else
				        Logger.Trace(lcContext, title);
			        break;
		        case 2:
			        if (sb.Length > 0)
				        Logger.Information(lcContext, title, sb.ToString());
			        else
				        Logger.Information(lcContext, title);
			        break;
		        default:
			        if (sb.Length > 0)
				        Logger.Warning(lcContext, new LoggerDetails(sb.ToString()), title);
			        else
				        Logger.Warning(lcContext, title);
			        break;
	        }
        }
        catch
        {
            // ignore
        }
    }
}
