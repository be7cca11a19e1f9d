/*
 * Adapts OData client request messages to HttpClient by building an HttpRequestMessage as
 * properties and headers are set. Content headers are held in a dictionary until a body exists,
 * while all other headers go straight onto the request. The caller writes the body into an
 * in-memory stream from GetStream or BeginGetRequestStream. BeginGetResponse then copies those
 * bytes into ByteArrayContent, attaches the held content headers, switches to ActualMethod and
 * sends. The response body is read fully and wrapped in an HttpClientResponseMessage, so the body
 * must be written before BeginGetResponse is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.OData;
using Microsoft.OData.Client;

namespace Platform.OpenData;

internal class HttpClientRequestMessage : DataServiceClientRequestMessage, IDisposable
{
    /// <summary>
    /// These names belong on HttpContent.Headers, which HttpRequestHeaders rejects, so they are
    /// kept apart until a body exists. Matching is case-sensitive, so "content-type" would go to
    /// the request headers instead.
    /// </summary>
    private static readonly IEnumerable<string> ContentHeaderNames = new[]
    {
        "Allow",
        "Content-Disposition",
        "Content-Encoding",
        "Content-Language",
        "Content-Length",
        "Content-Location",
        "Content-MD5",
        "Content-Range",
        "Content-Type",
        "Expires",
        "Last-Modified"
    };

    private readonly HttpClient Client;
    private readonly Dictionary<string, string> ContentHeaderValues = new();
    private readonly HttpRequestMessage RequestMessage;
    /// <summary>
    /// Created lazily, and stays null when nothing asks for a body stream.
    /// </summary>
    private MemoryStream MessageStream;
    /// <summary>
    /// Null means no per-request limit, so only the HttpClient timeout applies.
    /// </summary>
    private int? RequestTimeout;

    public HttpClientRequestMessage(HttpClient client, DataServiceClientRequestMessageArgs args) : base(
        args.ActualMethod)
    {
        Client = client;
        RequestMessage = new HttpRequestMessage();
        // args.Method is shown until sending, when CreateSendTask replaces it with the base
        // ActualMethod.
        Method = args.Method;
        Url = args.RequestUri;

        // Goes through SetHeader so that content headers land in ContentHeaderValues rather than
        // on the request.
        foreach (var header in args.Headers) SetHeader(header.Key, header.Value);
    }

    public override string Method
    {
        get => RequestMessage.Method.ToString();
        set => RequestMessage.Method = new HttpMethod(value);
    }

    public override Uri Url
    {
        get => RequestMessage.RequestUri;
        set => RequestMessage.RequestUri = value;
    }

    public override ICredentials Credentials
    {
        get => RequestMessage.Properties[typeof(ICredentials).FullName] as ICredentials;
        set => RequestMessage.Properties[typeof(ICredentials).FullName] = value;
    }

    public override int Timeout
    {
        // Reports seconds, truncated: with no value set and a 2.5-second client timeout this
        // returns 2.
        get => RequestTimeout ?? (int)Client.Timeout.TotalSeconds;
        set => RequestTimeout = value;
    }

    /// <summary>
    /// Shares this request's single timeout with Timeout, so setting either one changes both.
    /// </summary>
    public override int ReadWriteTimeout
    {
        get => RequestTimeout ?? (int)Client.Timeout.TotalSeconds;
        set => RequestTimeout = value;
    }

    public override bool SendChunked
    {
        get => RequestMessage.Headers.TransferEncodingChunked ?? false;
        set => RequestMessage.Headers.TransferEncodingChunked = value;
    }

    public override IEnumerable<KeyValuePair<string, string>> Headers
    {
        get
        {
            // Once CreateSendTask has attached content, its headers are reported; before that, the
            // pending dictionary is reported.
            if (RequestMessage.Content != null)
                return RequestMessage.Headers.ToStringDictionary()
                    .Concat(RequestMessage.Content.Headers.ToStringDictionary());

            return RequestMessage.Headers.ToStringDictionary().Concat(ContentHeaderValues);
        }
    }

    public void Dispose()
    {
    }

    public override string GetHeader(string headerName)
    {
        if (ContentHeaderNames.Contains(headerName))
        {
            if (RequestMessage.Content != null)
                return string.Join(",", RequestMessage.Content.Headers.GetValues(headerName));

            if (!ContentHeaderValues.TryGetValue(headerName, out var headerValue))
                return string.Empty;

            return headerValue;
        }

        if (!RequestMessage.Headers.Contains(headerName))
            return string.Empty;

        return string.Join(",", RequestMessage.Headers.GetValues(headerName));
    }

    public override void SetHeader(string headerName, string headerValue)
    {
        if (ContentHeaderNames.Contains(headerName))
        {
            // A null or empty value deletes the header, so setting "" clears a previously held
            // Content-Type.
            if (!string.IsNullOrEmpty(headerValue))
                ContentHeaderValues[headerName] = headerValue;
            else if (ContentHeaderValues.ContainsKey(headerName)) ContentHeaderValues.Remove(headerName);
        }
        else
        {
            // Removing first makes a set replace existing values instead of appending to them.
            RequestMessage.Headers.Remove(headerName);
            if (!string.IsNullOrEmpty(headerValue))
                RequestMessage.Headers.Add(headerName, headerValue);
        }
    }

    public override Stream GetStream()
    {
        // The same stream is returned on every call, so separate writes accumulate into one body.
        if (MessageStream != null)
            return MessageStream;

        return MessageStream = new MemoryStream();
    }

    public override void Abort()
    {
        Client.CancelPendingRequests();
    }

    public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
    {
        var taskCompletionSource = new TaskCompletionSource<Stream>();
        // Completes at once with the buffered stream, creating it if needed.
        taskCompletionSource.TrySetResult(GetStream());
        return taskCompletionSource.Task.ToApm(callback, state);
    }

    public override Stream EndGetRequestStream(IAsyncResult asyncResult)
    {
        // The cast requires the IAsyncResult from BeginGetRequestStream to be the Task<Stream>
        // itself; the task is already complete, so Result returns at once.
        return ((Task<Stream>)asyncResult).Result;
    }

    public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
    {
        return CreateSendTask().ToApm(callback, state);
    }

    public override IODataResponseMessage EndGetResponse(IAsyncResult asyncResult)
    {
        return (asyncResult as Task<HttpClientResponseMessage>).Result;
    }

    public override IODataResponseMessage GetResponse()
    {
        // Only the BeginGetResponse/EndGetResponse pair sends the request.
        throw new NotSupportedException();
    }

    private async Task<HttpClientResponseMessage> CreateSendTask()
    {
        // ToArray copies the whole buffer regardless of stream position; with no or empty body no
        // content is set, and held content headers are not sent.
        var bytes = MessageStream?.ToArray();
        if (bytes is { Length: > 0 })
        {
            RequestMessage.Content = new ByteArrayContent(bytes);
            foreach (var header in ContentHeaderValues) RequestMessage.Content.Headers.Add(header.Key, header.Value);
        }

        RequestMessage.Method = new HttpMethod(ActualMethod);

        // With RequestTimeout 30 the token cancels after 30 seconds, and HttpClient's own Timeout
        // still applies alongside it.
        using var timeoutSource = RequestTimeout.HasValue
            ? new CancellationTokenSource(TimeSpan.FromSeconds(RequestTimeout.Value))
            : new CancellationTokenSource();
        var result = await Client.SendAsync(RequestMessage, timeoutSource.Token);
        var content = await result.Content?.ReadAsByteArrayAsync();
        // The factory builds a fresh MemoryStream over the same byte array on each call, so the
        // body can be read more than once.
        return new HttpClientResponseMessage(result.ToStringDictionary(), (int)result.StatusCode,
            () => new MemoryStream(content ?? new byte[0]));
    }
}
