using Microsoft.AspNetCore.Mvc;
using Platform.Asp.ControllerAttributes;
using Platform.Asp.FileTransfer;

namespace BackEnd;

/// <summary>
/// The uploaders on the program's routes: tus (create, resume, send, delete, options) and a
/// multipart form post. Files land in the uploaders' folder (the temp path).
/// </summary>
[ApiController]
[Route("api/Upload")]
public class UploadController : ControllerBase
{
    [AcceptVerbs("POST", "HEAD", "PATCH", "DELETE", "OPTIONS", Route = "Tus/{file?}")]
    public Task<IActionResult> Tus() => new FileTusUploader(HttpContext, HttpContext.RequestAborted).ProcessAsync();

    [HttpPost("Multipart")]
    [DisableFormValueModelBinding]
    public Task<IActionResult> Multipart() => new FileMultipartUploader(HttpContext, HttpContext.RequestAborted).ProcessAsync();
}
