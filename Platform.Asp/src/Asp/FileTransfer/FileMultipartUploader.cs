/*
 * Reads a multipart request body one section at a time, saving file parts through the base
 * uploader and collecting plain form fields as metadata. Earlier files are cleaned up before the
 * first section is read. Each file section goes to SaveFileAsync, and the loop stops at the first
 * save that fails. Form fields are read as text, and more than 5000 values raises an exception.
 * The request answers 204 after OnCompleteAsync if at least one file was saved before any stop;
 * otherwise it answers 500.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Asp.FileTransfer;

public class FileMultipartUploader : FileUploader
{
    public FileMultipartUploader(HttpContext context, CancellationToken cancellationToken = default) : base(context, cancellationToken)
    {
        // Runs after the base constructor and appends to whatever FilePrefix it holds at that
        // point.
        FilePrefix += "MultiPart-";
    }

    public ContentDispositionHeaderValue? ContentDisposition { get; set; }

    public override async Task<IActionResult> ProcessAsync()
    {
        if (!MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
            return new BadRequestResult();

        var form = new KeyValueAccumulator();
        var boundary = MultipartRequestHelper.GetBoundary(MediaTypeHeaderValue.Parse(Request.ContentType), 10000);
        var reader = new MultipartReader(boundary, Request.Body);

        await CleanupFilesAsync();

        var success = false;

        var section = await reader.ReadNextSectionAsync();
        while (section != null)
        {

            if (ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
            {
                // Set before SaveFileAsync runs, so during a save it holds the disposition of the
                // file section being saved.
                ContentDisposition = contentDisposition;

                if (MultipartRequestHelper.HasFileContentDisposition(contentDisposition))
                {
                    if (!await SaveFileAsync(section.Body))
                        break;

                    success = true;
                }
                else if (MultipartRequestHelper.HasFormDataContentDisposition(contentDisposition))
                {
                    {
                        var key = HeaderUtilities.RemoveQuotes(contentDisposition.Name!);
                        var encoding = MultipartRequestHelper.GetEncoding(section);
                        // The final true leaves the section body open when the reader is disposed.
                        // The earlier true lets a byte order mark override the section encoding.
                        // 1024 is the buffer size.
                        using var streamReader = new StreamReader(section.Body, encoding, true, 1024, true);
                        var value = await streamReader.ReadToEndAsync();
                        // A field sent as the text "undefined", in any letter case, is stored as
                        // an empty string.
                        if (string.Equals(value, "undefined", StringComparison.OrdinalIgnoreCase))
                        {
                            value = string.Empty;
                        }
                        form.Append(key.Value!, value);

                        // Checked after appending, so the 5001st value is the one that throws.
                        if (form.ValueCount > 5000)
                        {
                            throw new InvalidDataException("Form key count limit 5000 exceeded.");
                        }
                    }
                }
            }

            section = await reader.ReadNextSectionAsync();
        }

        // Reached with no saved file either when no section was a file or when the first file save
        // failed.
        if (!success)
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);

        Metadata = form.GetResults();

        await OnCompleteAsync();

        return new NoContentResult();
    }
}
