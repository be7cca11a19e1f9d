/*
 * Serves the tus resumable upload protocol, version 1.0.0, on top of FileUploader's temp-file
 * storage. ProcessAsync picks the HTTP verb and hands off to Post, Head, Patch, Delete or Options.
 * An upload is named by the last segment of the request path. Its bytes go to UploadFileName, and
 * a metadata string goes to MetaDataFileName: the client's Upload-Metadata header, then
 * ";length=N" and ";partial" segments. Post creates an upload or joins finished parts, and Patch
 * appends data at the current offset. Patch calls OnCompleteAsync once the file size matches the
 * stored length. Each file name taken from the request is checked with IsInFilePath before it is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

namespace Platform.Asp.FileTransfer
{
    /// <summary>
    /// Tus Resumable file upload protocol
    /// http://tus.io/
    /// </summary>
    public class FileTusUploader : FileUploader
    {
        public FileTusUploader(HttpContext context, System.Threading.CancellationToken cancellationToken) : base(context, cancellationToken)
        {
            FilePrefix += "Tus-";
            // The cast to long comes before the multiplications, because 128 GiB (137,438,953,472
            // bytes) would overflow int arithmetic.
            MaximumFileSize = (long)128 * 1024 * 1024 * 1024;
        }

        public long MaximumFileSize { get; set; }

        /// <summary>
        /// The protocol headers are set on every response. A missing or different Tus-Resumable
        /// request header adds Tus-Version and returns false, and callers then answer 412.
        /// </summary>
        private bool CheckVersion()
        {
            Response.Headers["Tus-Resumable"] = "1.0.0";
            Response.Headers["Cache-Control"] = "no-store";
            if (Request.Headers["Tus-Resumable"].FirstOrDefault() != "1.0.0")
            {
                Response.Headers["Tus-Version"] = "1.0.0";
                return false;
            }
            return true;
        }

        private Dictionary<string, Microsoft.Extensions.Primitives.StringValues> ExtractMetaData(string meta)
        {
            var data = new KeyValueAccumulator();

            // Only the text before the first ';' holds the client's metadata. The length and
            // partial segments added later are dropped here.
            meta = meta.Split(';')[0];

            foreach (var kvp in meta.Split(':')[0].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each comma-separated pair is a key, a space, and a base64 value holding UTF-8
                // text. Pairs without exactly two parts are skipped, and an invalid base64 value
                // throws FormatException.
                var kv = kvp.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length == 2)
                    data.Append(kv[0], Encoding.UTF8.GetString(Convert.FromBase64String(kv[1])));
            }

            return data.GetResults();
        }

        private long? GetTotalLengthFromMetaData(string meta)
        {
            // Reads the first "length=" segment, so "x;length=100" gives 100. A missing or
            // unparsable value gives null, which means the length is deferred.
            var lengthString = meta.Split(';').FirstOrDefault(i => i.StartsWith("length="))?.Substring("length=".Length) ?? "";
            if (long.TryParse(lengthString, out var result))
                return result;
            return null;
        }

        private bool IsPartialFromMetaData(string meta)
        {
            return meta.Split(';').FirstOrDefault(i => i == "partial") != null;
        }

        /// <summary>
        /// Resolves both paths in full and rejects any relative path that is the base itself,
        /// leaves it ("..", "../x"), or is rooted on another drive. With base /tmp, /tmp/a gives
        /// "a" and passes, while /etc/a gives "../etc/a" and fails.
        /// </summary>
        private bool IsInFilePath(string path)
        {
            var basePath = Path.GetFullPath(String.IsNullOrEmpty(FilePath) ? "." : FilePath);
            var relative = Path.GetRelativePath(basePath, Path.GetFullPath(path));
            return relative != "." && relative != ".." && !Path.IsPathRooted(relative)
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
        }

        public override async Task<IActionResult> ProcessAsync()
        {
            // Multipart bodies are rejected because tus sends raw bytes.
            if (MultipartRequestHelper.IsMultipartContentType(Request.ContentType))
                return new BadRequestResult();

            // X-HTTP-Method-Override wins over the real method. It is not upper-cased, so an
            // override such as "patch" falls to the 400 default.
            var method = Request.Headers["X-HTTP-Method-Override"].FirstOrDefault();
            if (String.IsNullOrEmpty(method))
                method = Request.Method.ToUpper();

            switch (method)
            {
                case "POST":
                    return await Post();
                case "OPTIONS":
                    return Options();
                case "HEAD":
                    return await Head();
                case "PATCH":
                    return await Patch();
                case "DELETE":
                    return await Delete();
                default:
                    return new BadRequestResult();
            }
        }

        /// <summary>
        /// Tus create action
        /// </summary>
        public async Task<IActionResult> Post()
        {
            if (!CheckVersion())
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);

            var meta = Request.Headers["Upload-Metadata"].FirstOrDefault() ?? "";
            // Only the exact value "1" defers the length.
            var deferLength = (Request.Headers["Upload-Defer-Length"].FirstOrDefault() == "1");
            var concatenation = Request.Headers["Upload-Concat"].FirstOrDefault() ?? "";

            if (concatenation == "partial")
                meta += ";partial";
            else if (concatenation.StartsWith("final;"))
            {
                // Part names are separated by spaces after "final;". All of them are checked
                // before any data is copied, so one bad name aborts with nothing written.
                foreach (var filename in concatenation.Substring("final;".Length).Split(' '))
                {
                    if (!IsInFilePath(GetUploadFilePath(filename)) || !IsInFilePath(GetMetadataFilePath(filename)))
                        return new BadRequestResult();
                }

                foreach (var filename in concatenation.Substring("final;".Length).Split(' '))
                {
                    // Each part is appended in order to this request's freshly generated upload
                    // file. A missing part makes the FileStream constructor throw
                    // FileNotFoundException.
                    using (var sourceStream = new FileStream(GetUploadFilePath(filename), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        if (!await SaveFileAsync(sourceStream))
                            return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                        sourceStream.Close();
                    }
                }

                //note: we dont know the length, because we did not keep it!
                await CleanupFilesAsync();
                // Metadata is set before OnCompleteAsync so the completion callback can read it.
                Metadata = ExtractMetaData(meta);
                await OnCompleteAsync();

                //cleanup upload-parts
                foreach (var filename in concatenation.Substring("final;".Length).Split(' '))
                {
                    var tmpFile = GetUploadFilePath(filename);
                    if (System.IO.File.Exists(tmpFile))
                        System.IO.File.Delete(tmpFile);
                    tmpFile = GetMetadataFilePath(filename);
                    if (System.IO.File.Exists(tmpFile))
                        System.IO.File.Delete(tmpFile);
                }

                // The Created location is the new upload's generated name.
                return new CreatedResult(FileName, null);
            }

            var length = (long)0;
            if (!deferLength)
            {
                // When the length is not deferred, Upload-Length must parse, and it is checked
                // against MaximumFileSize before any file is made.
                if (!long.TryParse(Request.Headers["Upload-Length"].FirstOrDefault(), out length))
                    return new BadRequestResult();
                if (length > MaximumFileSize)
                    return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);

                // Stored so that Head and Patch can read the total back. For example,
                // Upload-Length 1000 adds ";length=1000".
                meta += $";length={length}";
            }

            await CleanupFilesAsync();
            // The upload starts as an empty file whose name is the FileName generated at
            // construction.
            await CreateFileAsync();
            await SaveMetaDataAsync(meta);

            // Expiry is now plus Expiration, formatted as an HTTP GMT date with the invariant
            // culture.
            Response.Headers["Upload-Expires"] = (DateTime.Now + Expiration).ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
            return new CreatedResult(FileName, null);
        }

        /// <summary>
        /// Tus resume action
        /// </summary>
        public async Task<IActionResult> Head()
        {
            if (!CheckVersion())
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);

            // Expired files are removed first, so an expired upload reports offset 0 with no
            // length.
            await CleanupFilesAsync();

            FileName = Request.Path.Value.Split('/').LastOrDefault();
            if (String.IsNullOrEmpty(FileName))
                return new BadRequestResult();
            if (!IsInFilePath(UploadFileName) || !IsInFilePath(MetaDataFileName))
                return new BadRequestResult();

            var offset = (long)0;
            if (System.IO.File.Exists(UploadFileName))
            {
                // The offset is the bytes on disk so far, and 0 when the upload file does not
                // exist.
                offset = new System.IO.FileInfo(UploadFileName).Length;
            }

            string meta = "";
            if (System.IO.File.Exists(MetaDataFileName))
            {
                meta = await LoadMetaDataAsync();
            }

            var length = GetTotalLengthFromMetaData(meta);
            if (length == null)
            {
                // With no stored length the upload is reported as deferred.
                Response.Headers["Upload-Defer-Length"] = "1";
            }
            else
            {
                Response.Headers["Upload-Length"] = $"{length}";
            }

            // Only the client's original metadata, the part before the first ';', is echoed back.
            var metaString = meta.Split(';')[0].Trim();
            if (!string.IsNullOrEmpty(metaString))
            {
                Response.Headers["Upload-Metadata"] = metaString;
            }
            Response.Headers["Upload-Offset"] = offset.ToString();

            return new OkResult();
        }

        /// <summary>
        /// Tus data stream receive action
        /// </summary>
        public async Task<IActionResult> Patch()
        {
            if (!CheckVersion())
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);

            FileName = Request.Path.Value.Split('/').LastOrDefault();
            if (String.IsNullOrEmpty(FileName))
                return new BadRequestResult();
            if (!IsInFilePath(UploadFileName) || !IsInFilePath(MetaDataFileName))
                return new BadRequestResult();

            // A missing or unparsable Upload-Offset gives 400.
            if (!long.TryParse(Request.Headers["Upload-Offset"].FirstOrDefault(), out var uploadOffset))
                return new BadRequestResult();

            var offset = (long)0;
            // When no file exists, only offset 0 may go on, and SaveFileAsync's append mode then
            // creates the file. Any other offset gives 410.
            if (System.IO.File.Exists(UploadFileName))
            {
                offset = new System.IO.FileInfo(UploadFileName).Length;
            }
            else if (uploadOffset != 0)
                return new StatusCodeResult(StatusCodes.Status410Gone);

            // The client's offset must equal the current file size exactly, or 409 is returned.
            if (offset != uploadOffset)
                return new StatusCodeResult(StatusCodes.Status409Conflict);

            string meta = "";
            if (System.IO.File.Exists(MetaDataFileName))
            {
                meta = await LoadMetaDataAsync();
            }
            Metadata = ExtractMetaData(meta);
            // Lets a deferred upload declare its length on a later Patch. If a length was already
            // stored, the first "length=" segment still wins when read back.
            if (long.TryParse(Request.Headers["Upload-Length"].FirstOrDefault(), out var uploadLength))
            {
                if (uploadLength > MaximumFileSize)
                    return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);
                meta += $";length={uploadLength}";
                await SaveMetaDataAsync(meta);
            }
            // Rejects early when the declared body would pass the limit. For example, offset 100
            // plus Content-Length 50 against a limit of 120 gives 413 before anything is written.
            if (Request.ContentLength.HasValue && offset + Request.ContentLength.Value > MaximumFileSize)
                return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);

            var completed = await SaveFileAsync(Request.Body);

            // Measures the real size again, since the body need not match Content-Length or may
            // have none. An upload over the limit is deleted whole.
            offset = new System.IO.FileInfo(UploadFileName).Length;
            if (offset > MaximumFileSize)
            {
                await DeleteSessionFilesAsync();
                return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);
            }
            Response.Headers["Upload-Offset"] = offset.ToString();
            Response.Headers["Upload-Expires"] = (DateTime.Now + Expiration).ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);

            // Completion needs a fully read body and a stored length equal to the size on disk.
            // With a deferred length the comparison against null is false.
            if (completed && (offset == GetTotalLengthFromMetaData(meta)))
            {
                await OnCompleteAsync();
            }

            return new NoContentResult();
        }

        /// <summary>
        /// Tus delete action
        /// </summary>
        public async Task<IActionResult> Delete()
        {
            if (!CheckVersion())
                return new StatusCodeResult(StatusCodes.Status412PreconditionFailed);

            FileName = Request.Path.Value.Split('/').LastOrDefault();
            if (String.IsNullOrEmpty(FileName))
                return new BadRequestResult();
            if (!IsInFilePath(UploadFileName) || !IsInFilePath(MetaDataFileName))
                return new BadRequestResult();

            // Both session files are removed if present, and the answer is 204 whether or not they
            // existed.
            await DeleteSessionFilesAsync();

            return new NoContentResult();
        }

        /// <summary>
        /// Advertises the version, size limit and supported extensions without checking the
        /// client's Tus-Resumable header.
        /// </summary>
        public IActionResult Options()
        {
            Response.Headers["Tus-Resumable"] = "1.0.0";
            Response.Headers["Tus-Version"] = "1.0.0";
            Response.Headers["Tus-Max-Size"] = MaximumFileSize.ToString();
            Response.Headers["Tus-Extension"] = "creation,creation-defer-length,expiration,termination,concatination";
            Response.Headers["Cache-Control"] = "no-store";

            return new NoContentResult();
        }
    }
}
