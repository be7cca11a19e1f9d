/*
 * Flattens HttpHeaders into string dictionaries, joining each header's values with commas.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Platform.OpenData;

internal static class HttpHeadersExtensions
{
    public static IDictionary<string, string> ToStringDictionary(this HttpHeaders headers)
    {
        // An Accept header with values "a" and "b" becomes the single entry "a,b".
        return headers.ToDictionary(h1 => h1.Key, h2 => string.Join(",", h2.Value));
    }

    public static IDictionary<string, string> ToStringDictionary(this HttpResponseMessage message)
    {
        var headers = message.Headers.ToStringDictionary();
        if (message.Content != null)
            foreach (var header in message.Content.Headers.ToStringDictionary())
                headers[header.Key] = header.Value;

        return headers;
    }
}
