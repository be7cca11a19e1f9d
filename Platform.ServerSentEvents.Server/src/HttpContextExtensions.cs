/*
 * Writes the Server-Sent Events wire format straight onto an ASP.NET Core response and records
 * connection details in a log context. StartEventsAsync must run first to send the stream headers.
 * After that, SendEventAsync and SendEventCommentAsync each append one complete block and flush
 * it, with all text going through the UTF-8 encoding in WriteTextAsync.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Claims;
using Platform.Memory;
using Platform.Logging;
using Platform.ServerSentEvents.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;

namespace Platform.ServerSentEvents
{
	internal static class HttpContextExtensions
	{
		internal static LoggerContext SetHttpConnection(this LoggerContext loginfo, HttpContext context)
		{
			loginfo.Set("RemoteIpAddress", context.Connection.RemoteIpAddress);
			loginfo.Set("RemotePort", context.Connection.RemotePort);
			loginfo.Set("RemoteUserName", context.User?.Identity?.Name);

			// Reading context.Session throws when no session middleware has set the feature, so
			// the session id is logged only when the feature exists.
			if (context.Features.Get<ISessionFeature>() is object)
			{
				loginfo.Set("SessionId", context.Session?.Id);
			}

			return loginfo;
		}

		internal static async Task StartEventsAsync(this HttpContext context, CancellationToken cancellationToken)
		{
			// With buffering off, each flushed write reaches the client at once instead of being
			// held until the response completes.
			context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

			context.Response.Headers.CacheControl = "no-cache";
			context.Response.Headers.ContentType = "text/event-stream";
			context.Response.Headers.Connection = "keep-alive";

			// Starting the response commits the headers, and the flush pushes them out so the
			// client sees the stream open before any event arrives.
			await context.Response.StartAsync(cancellationToken);
			await context.Response.Body.FlushAsync(cancellationToken);
		}

		/// <summary>
		/// SSE clients ignore a line that begins with a colon, and the blank line closes the block,
		/// so this keeps the connection busy without firing an event.
		/// </summary>
		internal static async Task SendEventCommentAsync(this HttpContext context, string text, CancellationToken cancellationToken)
		{
			await context.Response.Body.WriteTextAsync($": {text}\n\n", cancellationToken);
			await context.Response.Body.FlushAsync(cancellationToken);
		}

		/// <summary>
		/// Empty or whitespace id and name lines are left out, and the block always ends with a
		/// data line and a blank line before the flush. For example, Id "7", Name "tick" and retry
		/// 3000 give the lines id: 7, event: tick, retry: 3000 and data: followed by the payload.
		/// </summary>
		internal static async Task SendEventAsync(this HttpContext context, ServerSentEventDestination @event, int? retry, CancellationToken cancellationToken)
		{
			if (!string.IsNullOrWhiteSpace(@event.Id))
			{
				await context.Response.Body.WriteTextAsync($"id: {@event.Id}\n", cancellationToken);
			}

			if (!string.IsNullOrWhiteSpace(@event.Name))
			{
				await context.Response.Body.WriteTextAsync($"event: {@event.Name}\n", cancellationToken);
			}

			if (retry is object)
			{
				await context.Response.Body.WriteTextAsync($"retry: {retry}\n", cancellationToken);
			}

			await context.Response.Body.WriteTextAsync($"data: ", cancellationToken);
			// The payload bytes go out unchanged between the "data: " prefix and the closing blank
			// line.
			await context.Response.Body.WriteAsync(@event.Data.Memory, cancellationToken);
			await context.Response.Body.WriteTextAsync($"\n\n", cancellationToken);
			await context.Response.Body.FlushAsync(cancellationToken);
		}

		internal static async Task WriteTextAsync(this Stream stream, string text, CancellationToken cancellationToken)
		{
			await stream.WriteAsync(Encoding.UTF8.GetBytes(text), cancellationToken);
		}
	}
}
