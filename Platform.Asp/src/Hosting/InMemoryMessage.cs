/*
 * An in-memory OData request and response message that keeps its headers in a dictionary.
 * GetStream returns whatever stream the caller assigned to Stream.
 */
using System.IO;
using Microsoft.OData;

namespace Platform.Hosting;

public class InMemoryMessage : IODataRequestMessage, IODataResponseMessage
{
    readonly Dictionary<string, string> headers = new Dictionary<string, string>();
    public IEnumerable<KeyValuePair<string, string>> Headers => this.headers;

    public int StatusCode { get; set; }
    public System.Uri Url { get; set; }
    public string Method { get; set; }
    public string GetHeader(string headerName)
    {
        // A missing header yields null; the dictionary's default comparer makes header names
        // case-sensitive.
        if (!this.headers.TryGetValue(headerName, out var headerValue))
            return null;
        return headerValue;
    }

    public void SetHeader(string headerName, string headerValue)
    {
        this.headers[headerName] = headerValue;
    }
    public Stream Stream { get; set; }
    public Stream GetStream()
    {
        return this.Stream;
    }
}
