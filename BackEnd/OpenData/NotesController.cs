/*
 * Serves notes as an OData entity set: each action passes its key, as a one-element key array, or
 * its body to the base class's matching default handler.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Platform.OpenData.Server;
using BackEnd.Data;

namespace BackEnd.OpenData;

/// <summary>
/// The OData entity set Notes over the program's context (Platform.OpenData.Server's entity controller base).
/// </summary>
public class NotesController : OpenDataDbEntityControllerBase<BackEndContext, Note>
{
    /// <summary>
    /// EnableQuery applies the request's OData query options, such as $filter and $top, to the
    /// returned result.
    /// </summary>
    [EnableQuery]
    public Task<IActionResult> Get(CancellationToken cancellationToken) => DefaultGetAsync(cancellationToken);

    [EnableQuery]
    public Task<IActionResult> Get(Guid key, CancellationToken cancellationToken) => DefaultGetAsync([key], cancellationToken);

    public Task<IActionResult> Post([FromBody] Note note, CancellationToken cancellationToken) => DefaultPostAsync(note, cancellationToken);

    /// <summary>
    /// Delta&lt;Note&gt; holds only the properties the request sent.
    /// </summary>
    public Task<IActionResult> Patch(Guid key, Delta<Note> note, CancellationToken cancellationToken) => DefaultPatchAsync([key], note, cancellationToken);

    public Task<IActionResult> Delete(Guid key, CancellationToken cancellationToken) => DefaultDeleteAsync([key], cancellationToken);
}
