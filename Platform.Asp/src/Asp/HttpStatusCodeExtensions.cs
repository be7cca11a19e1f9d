/*
 * Converts HttpStatusCode values to their numeric code as a string or int, for example NotFound to
 * "404" or 404; the nullable overloads pass null through.
 */
using System.Net;
#nullable enable

namespace Platform.Asp;

public static class HttpStatusCodeExtensions
{
    public static string ToNumberedString(this HttpStatusCode code) => ((int)code).ToString();
    public static string? ToNumberedString(this HttpStatusCode? code) => code == null ? null : ((int)code).ToString();
    public static int ToInt(this HttpStatusCode code) => (int)code;
    public static int? ToInt(this HttpStatusCode? code) => code == null ? null : (int)code;
}
