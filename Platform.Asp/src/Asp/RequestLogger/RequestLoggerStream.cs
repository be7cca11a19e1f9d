/*
 * Wraps the request body for logging, swapping it in and out through ActualStream. Beyond the base
 * checks, it logs only JSON, form and text/plain bodies.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using Platform.Memory;

namespace Platform.Asp.RequestLogger;

internal class RequestLoggerStream : HttpLoggerStream
{
    public RequestLoggerStream(HttpContext context, IMemoryPool<byte> pool, int maximumSize) : base(context, pool, maximumSize)
    {
    }

    public override bool CanRead => true;

    protected override Stream ActualStream { get => Context.Request.Body; set => Context.Request.Body = value; }

    /// <summary>
    /// Any other content type, or none at all, returns false. Binary uploads therefore never reach
    /// the log.
    /// </summary>
    protected override bool IsLogable()
    {
        if (!base.IsLogable())
            return false;

        if (Context.Request.HasJsonContentType())
	        return true;

        if (Context.Request.HasFormContentType)
	        return true;

        if (Context.Request.ContentType?.Contains("text/plain") == true)
	        return true;

        return false;
    }
}
