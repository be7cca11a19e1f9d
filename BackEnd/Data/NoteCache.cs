using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Cache;
using Platform.Logging;

namespace BackEnd.Data;

/// <summary>
/// The read cache of the program's notes (one array per cached set).
/// </summary>
public class NoteCache
{
    public Note[] Notes { get; set; } = [];
}

/// <summary>
/// Loads <see cref="NoteCache"/> from the program's context at start and reloads it when notes change.
/// </summary>
public class NoteCacheTask(ILogger<NoteCacheTask> logger) : ReadOnlyCacheInstanceBackgroundTask<BackEndContext, NoteCache>
{
    protected override Task OnInstanceChangedAsync(BackEndContext context, DateTimeOffset now, CancellationToken cancellationToken)
    {
        logger.Information($"Note cache loaded: {Instance.Notes.Length} notes");
        return Task.CompletedTask;
    }
}
