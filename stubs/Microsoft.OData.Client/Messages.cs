// Stand-in for Microsoft.OData.Client (not served by NuGet), written from this project's callers (Platform.OpenData's
// HttpDataServiceContext, HttpClientRequestMessage, HttpClientResponseMessage): the request/response message
// types through which the context sends its requests, and the small attribute/enum types they name.
using System.Net;
using Microsoft.OData;

namespace Microsoft.OData.Client;

public enum ODataProtocolVersion
{
    V4,
}

/// <summary>The name a client type or property has in the service's model.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Enum | AttributeTargets.Field, Inherited = false)]
public sealed class OriginalNameAttribute(string originalName) : Attribute
{
    public string OriginalName { get; } = originalName;
}

/// <summary>What the context hands to RequestPipeline.OnMessageCreating for each request.</summary>
public class DataServiceClientRequestMessageArgs(string method, Uri requestUri, IDictionary<string, string> headers)
{
    public string Method { get; } = method;
    public Uri RequestUri { get; } = requestUri;
    public IDictionary<string, string> Headers { get; } = headers;

    /// <summary>The method that goes on the wire: the context tunnels none, so Method.</summary>
    public string ActualMethod => Method;
}

/// <summary>A request the context writes its body into and sends with Begin/EndGetResponse.</summary>
public abstract class DataServiceClientRequestMessage(string actualMethod) : IODataRequestMessage
{
    public string ActualMethod { get; } = actualMethod;
    public abstract IEnumerable<KeyValuePair<string, string>> Headers { get; }
    public abstract Uri Url { get; set; }
    public abstract string Method { get; set; }
    public abstract ICredentials Credentials { get; set; }
    public abstract int Timeout { get; set; }
    public abstract int ReadWriteTimeout { get; set; }
    public abstract bool SendChunked { get; set; }
    public abstract string GetHeader(string headerName);
    public abstract void SetHeader(string headerName, string headerValue);
    public abstract Stream GetStream();
    public abstract void Abort();
    public abstract IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state);
    public abstract Stream EndGetRequestStream(IAsyncResult asyncResult);
    public abstract IAsyncResult BeginGetResponse(AsyncCallback callback, object state);
    public abstract IODataResponseMessage EndGetResponse(IAsyncResult asyncResult);
    public abstract IODataResponseMessage GetResponse();
}

/// <summary>An answer: headers, status code and a body stream factory.</summary>
public class HttpWebResponseMessage(IDictionary<string, string> headers, int statusCode, Func<Stream> getStream) : IODataResponseMessage
{
    private readonly Dictionary<string, string> _headers = new(headers, StringComparer.OrdinalIgnoreCase);

    public IEnumerable<KeyValuePair<string, string>> Headers => _headers;
    public int StatusCode { get => statusCode; set => statusCode = value; }
    public string GetHeader(string headerName) => _headers.TryGetValue(headerName, out var value) ? value : null!;
    public void SetHeader(string headerName, string headerValue) => _headers[headerName] = headerValue;
    public Stream GetStream() => getStream();
}
