/*
 * Wraps the response body for logging through ActualStream. It skips requests that accept
 * text/event-stream, and it returns captured text only for plain-text or JSON content types.
 */
using Microsoft.AspNetCore.Http;
using Platform.Memory;
using System.IO;
using System.Linq;

namespace Platform.Asp.RequestLogger;

internal class ResponseLoggerStream : HttpLoggerStream
{
    public ResponseLoggerStream(HttpContext context, IMemoryPool<byte> pool, int maximumSize) : base(context, pool, maximumSize)
    {
    }

    protected override Stream ActualStream { get => Context.Response.Body; set => Context.Response.Body = value; }

    protected override bool IsLogable()
    {
        if (!base.IsLogable())
            return false;

        // Any Accept value that contains text/event-stream turns off logging for this response.
        if (Context.Request.Headers.Accept.Any(v => v?.Contains("text/event-stream") == true))
            return false;

        return true;
    }

    public override bool CanWrite => true;

    public override string? GetBody()
    {
	    // Decided when the body is read, using the response's final content type. With no content
	    // type or another type it returns null, and the middleware logs no response body.
	    if (Context.Response.ContentType != null && 
	        (Context.Response.ContentType.Contains("text/plain") || 
	        Context.Response.ContentType.Contains("text/json") ||
	        Context.Response.ContentType.Contains("application/json")))
		    return base.GetBody();

	    return null;
    }
}
