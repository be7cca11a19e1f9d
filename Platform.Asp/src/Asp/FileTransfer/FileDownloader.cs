/*
 * Declares an empty downloader class that has no members and no behavior.
 */
using Microsoft.AspNetCore.Http;

namespace Platform.Asp.FileTransfer;

public class FileDownloader
{
}
