using BackEnd.Data;
using Microsoft.AspNetCore.Mvc;
using Platform.Asp;

namespace BackEnd;

/// <summary>
/// The REST controller on the program's context: its notes listed with a selection
/// (Where/Order/Include/Skip/Take), read, created, replaced and deleted through the platform's base.
/// </summary>
[ApiController]
[Route("api/Notes")]
public class NotesController(BackEndContext context) : DbContextRestControllerBase<Note>(context)
{
    [HttpGet]
    public Task<ActionResult<DbContextRestResult<Note>>> GetNotes([FromQuery] DbContextRestSelection selection, CancellationToken cancellationToken)
        => GetEntitiesAsync(selection, cancellationToken);

    [HttpGet("{id}")]
    public Task<ActionResult<Note>> GetNote(Guid id, CancellationToken cancellationToken) => GetEntityAsync([id], cancellationToken);

    [HttpPost]
    public Task<ActionResult<Note>> PostNote(Note note, CancellationToken cancellationToken) => PostEntityAsync(note, cancellationToken);

    [HttpPut("{id}")]
    public Task<IActionResult> PutNote(Guid id, Note note, CancellationToken cancellationToken) => PutEntityAsync([id], note, cancellationToken);

    [HttpDelete("{id}")]
    public Task<ActionResult<Note>> DeleteNote(Guid id, CancellationToken cancellationToken) => DeleteEntityAsync([id], cancellationToken);
}
