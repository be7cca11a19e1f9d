using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Platform.Hosting;
using Platform.Logging;

namespace BackEnd.Data;

/// <summary>
/// At start: creates the program's SQLite database if it is missing, saves one note for this start through the
/// context's save pipeline and reads the notes back.
/// </summary>
public class DataInitializer(IDbContextFactory<BackEndContext> contextFactory, ILogger<DataInitializer> logger) : InitializeTask
{
    protected override async Task RunAsync(CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        await context.Database.EnsureCreatedAsync(cancellationToken);
        context.Notes.Add(new Note { Text = $"Started {Environment.ProcessId}" });
        await context.SaveChangesAsync(cancellationToken);
        var count = await context.Notes.CountAsync(cancellationToken);
        logger.Information($"Database ready: {count} notes");
    }
}
