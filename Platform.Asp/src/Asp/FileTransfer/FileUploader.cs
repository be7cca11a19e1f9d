using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Platform.Asp.FileTransfer
{
    /// <summary>
    /// Base for upload handlers that stage data in temp files. Every path comes from FilePath,
    /// FilePrefix and FileName, so changing any of them after construction moves all later reads,
    /// writes and deletes.
    /// </summary>
    public abstract class FileUploader
    {
        protected readonly HttpRequest Request;
        protected readonly HttpResponse Response;
        public CancellationToken CancellationToken;

        public abstract Task<IActionResult> ProcessAsync();

        public FileUploader(HttpContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            Request = context.Request;
            Response = context.Response;

            FilePrefix = "WebApi-Uploader-";
            FilePath = Path.GetTempPath();
            // CreateFileName is virtual and runs from this constructor, so an override runs before
            // the derived constructor body has set its fields.
            FileName = CreateFileName();

            Expiration = TimeSpan.FromHours(4);

            CancellationToken = cancellationToken;
        }

        /// <summary>
        /// internal files will be saved with this prefix
        /// Default: "WebApi-Uploader-"
        /// </summary>
        public string FilePrefix { get; set; }

        /// <summary>
        /// this is the path the to save files
        /// Default: temp file path returned by System.IO.Path.GetTempPath()
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// the generated file name
        /// Default: generated guid as string
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// the expiration of temp files
        /// Default: 4h
        /// </summary>
        public TimeSpan Expiration { get; set; }

        /// <summary>
        /// the generated file header
        /// </summary>
        public Dictionary<string, Microsoft.Extensions.Primitives.StringValues> Metadata { get; protected set; }

        public string UploadFileName
        {
            // Example: prefix "WebApi-Uploader-" and name "ABC" give
            // "<temp>/WebApi-Uploader-Upload-ABC.tmp".
            get { return Path.Combine(FilePath, FilePrefix + "Upload-" + FileName + ".tmp"); }
        }
        public string MetaDataFileName
        {
            get { return Path.Combine(FilePath, FilePrefix + "metadata-" + FileName + ".tmp"); }
        }

        /// <summary>
        /// Will be triggered after a part of the file beeing written to disk
        /// </summary>
        public Func<FileUploader, Task> ProgressAsyncCallback { get; set; }

        /// <summary>
        /// Will be triggered after file is complete
        /// </summary>
        public Func<FileUploader, Task> CompleteAsyncCallback { get; set; }

        protected virtual Task OnProgressAsync()
        {
            return ProgressAsyncCallback == null ? Task.CompletedTask : ProgressAsyncCallback.Invoke(this);
        }
        protected virtual Task OnCompleteAsync()
        {
            return CompleteAsyncCallback == null ? Task.CompletedTask : CompleteAsyncCallback.Invoke(this);
        }

        /// <summary>
        /// overwrite this if you have other naming conventions
        /// default returns GUID string removing the '-' chars
        /// </summary>
        protected virtual string CreateFileName()
        {
            // Produces 32 uppercase hex characters with no dashes, a different name for each
            // instance.
            return Guid.NewGuid().ToString().ToUpper().Replace("-", "");
        }

        /// <summary>
        /// overwrite this if you have other naming conventions
        /// default returns the last part of the request path
        /// </summary>
        protected virtual string GetFilenameFromRequest()
        {
            // Takes the text after the last '/', which is empty when the path ends in a slash.
            return Request.Path.Value.Split('/').LastOrDefault();
        }

        /// <summary>
        /// folder the uploads are saved to
        /// </summary>
        protected virtual string GetUploadFilePath(string filename)
        {
            // Same pattern as UploadFileName but for any name, so files of other sessions can be
            // located.
            return Path.Combine(FilePath, $"{FilePrefix}Upload-{filename}.tmp");
        }

        protected virtual string GetMetadataFilePath(string filename)
        {
            return Path.Combine(FilePath, $"{FilePrefix}metadata-{filename}.tmp");
        }

        /// <summary>
        /// save metadata
        /// </summary>
        protected virtual Task SaveMetaDataAsync(string meta)
        {
            return new TaskFactory().StartNew(() =>
            {
                System.IO.File.WriteAllText(MetaDataFileName, meta);
            });
        }

        /// <summary>
        /// load metadata
        /// </summary>
        protected virtual Task<string> LoadMetaDataAsync()
        {
            return new TaskFactory().StartNew(() =>
            {
                return System.IO.File.ReadAllText(MetaDataFileName);
            });
        }

        /// <summary>
        /// delete all session specific files
        /// </summary>
        protected Task DeleteSessionFilesAsync()
        {
            return new TaskFactory().StartNew(() =>
            {
                if (System.IO.File.Exists(UploadFileName))
                {
                    System.IO.File.Delete(UploadFileName);
                }
                if (System.IO.File.Exists(MetaDataFileName))
                {
                    System.IO.File.Delete(MetaDataFileName);
                }
            });
        }

        /// <summary>
        /// cleanup files that are expired
        /// </summary>
        protected Task CleanupFilesAsync()
        {
            return new TaskFactory().StartNew(() =>
            {
                var now = DateTime.Now;
                // Matches every file with the prefix, not only this session's. Files of other
                // instances sharing FilePath and FilePrefix are deleted once their last access is
                // older than Expiration.
                foreach (var file in Directory.GetFiles(FilePath, $"{FilePrefix}*").Select(f => new FileInfo(f)).Where(f => now > f.LastAccessTime + Expiration))
                {
                    // A file that cannot be deleted is skipped. Only cancellation stops the sweep.
                    try
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        System.IO.File.Delete(file.FullName);
                    }
                    catch (Exception)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                    }
                }
            });
        }

        /// <summary>
        /// Create an empty upload file
        /// </summary>
        protected virtual Task CreateFileAsync()
        {
            return new TaskFactory().StartNew(() =>
            {
                // File.Create truncates an existing file, so the upload restarts at zero bytes.
                using (System.IO.FileStream fs = System.IO.File.Create(UploadFileName))
                {
                    fs.Close();
                }
            });
        }

        /// <summary>
        /// Save a data stream
        /// </summary>
        protected virtual async Task<bool> SaveFileAsync(Stream source)
        {
            var buffer = new byte[8192];
            // Append lets repeated calls add chunks to the same file, and FileShare.Read lets
            // others read it while it grows.
            using (var destination = new FileStream(UploadFileName, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                int count;
                try
                {
                    while (true)
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        count = await source.ReadAsync(buffer, 0, buffer.Length, CancellationToken);
                        if (count == 0)
                            break;

                        await destination.WriteAsync(buffer, 0, count, CancellationToken);
                        // Progress fires after every buffer of up to 8192 bytes, so the callback
                        // runs often.
                        await OnProgressAsync();
                    }
                }
                catch (Exception)
                {
                    // Cancellation rethrows. Any other failure in reading, writing or the callback
                    // returns false and leaves the bytes already written in the file.
                    CancellationToken.ThrowIfCancellationRequested();
                    return false;
                }
                destination.Close();
            }

            return true;
        }
    }
}
