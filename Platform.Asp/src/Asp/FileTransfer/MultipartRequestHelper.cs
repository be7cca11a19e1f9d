#nullable enable
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Platform.Asp.FileTransfer;

/// <summary>
/// Reads the parts of a multipart/form-data request that the uploaders need: the content type, the
/// boundary, what each section's Content-Disposition holds and a section's text encoding.
/// </summary>
public static class MultipartRequestHelper
{
    public static bool IsMultipartContentType(string? contentType)
    {
        return !string.IsNullOrEmpty(contentType) && contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The boundary parameter without quotes; missing or longer than lengthLimit is an error.
    /// </summary>
    public static string GetBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
    {
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrWhiteSpace(boundary))
            throw new InvalidDataException("Missing content-type boundary.");
        if (boundary.Length > lengthLimit)
            throw new InvalidDataException($"Multipart boundary length limit {lengthLimit} exceeded.");
        return boundary;
    }

    /// <summary>
    /// A form field: Content-Disposition: form-data; name="key", without a file name.
    /// </summary>
    public static bool HasFormDataContentDisposition(ContentDispositionHeaderValue? contentDisposition)
    {
        return contentDisposition != null
            && contentDisposition.DispositionType.Equals("form-data")
            && string.IsNullOrEmpty(contentDisposition.FileName.Value)
            && string.IsNullOrEmpty(contentDisposition.FileNameStar.Value);
    }

    /// <summary>
    /// A file: Content-Disposition: form-data; name="file"; filename="a.txt" (or filename*).
    /// </summary>
    public static bool HasFileContentDisposition(ContentDispositionHeaderValue? contentDisposition)
    {
        return contentDisposition != null
            && contentDisposition.DispositionType.Equals("form-data")
            && (!string.IsNullOrEmpty(contentDisposition.FileName.Value)
                || !string.IsNullOrEmpty(contentDisposition.FileNameStar.Value));
    }

    /// <summary>
    /// The section's charset, UTF-8 when it names none; UTF-7 is refused and read as UTF-8.
    /// </summary>
    public static Encoding GetEncoding(MultipartSection section)
    {
        var hasMediaTypeHeader = MediaTypeHeaderValue.TryParse(section.ContentType, out var mediaType);
        if (!hasMediaTypeHeader || mediaType!.Encoding == null || mediaType.Charset.Equals("utf-7", StringComparison.OrdinalIgnoreCase))
            return Encoding.UTF8;
        return mediaType.Encoding;
    }
}
