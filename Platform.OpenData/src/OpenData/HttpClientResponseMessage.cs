/*
 * Wraps a header dictionary, status code and stream factory as an OData response message by
 * passing them straight to the HttpWebResponseMessage base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.OData;
using Microsoft.OData.Client;

namespace Platform.OpenData;

internal class HttpClientResponseMessage : HttpWebResponseMessage, IODataResponseMessage
{
    public HttpClientResponseMessage(IDictionary<string, string> headers, int statusCode, Func<Stream> getStream) : base(
        headers, statusCode, getStream)
    {
    }
}
