/*
 * Checks that the remote log cleanup task deletes the files with the remote filename prefix whose
 * dated name is past the retention, and that it asks to run again one day later. Each case writes
 * three dated files into a temporary folder and points the task at that folder through an
 * in-memory configuration. It runs the task once through a subclass that exposes its protected run
 * method, then compares the keys of the files that survive.
 */
using Microsoft.Extensions.Configuration;
using Platform.Logging.Remote.Tasks;
using Platform.Models;

namespace LoggingRemote.Tests;

public class CleanupTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose removes with everything in
    /// it.
    /// </summary>
    private readonly string Folder = Directory.CreateTempSubdirectory("remote-cleanup").FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    [Theory]
    // Remote files older than the retention go; other prefixes stay.
    [InlineData("5", new[] { "Other_old", "Remote_new" })]
    // Without a retention, size or disk limit no cleanup is configured.
    [InlineData("0", new[] { "Other_old", "Remote_new", "Remote_old" })]
    public async Task Run_DeletesTheRemoteFilesPastTheRetention_AndRunsAgainADayLater(string days, string[] kept)
    {
        // Keys name the cases and values are the file names with their dates; for example,
        // Remote_old carries a date ten days back, which is past a 5-day retention.
        var files = new Dictionary<string, string>
        {
            ["Remote_old"] = $"Remote_{DateTime.Now.AddDays(-10):yyyy-MM-dd}.log",
            ["Remote_new"] = $"Remote_{DateTime.Now:yyyy-MM-dd}.log",
            ["Other_old"] = $"Other_{DateTime.Now.AddDays(-10):yyyy-MM-dd}.log",
        };
        foreach (var file in files.Values)
            File.WriteAllText(Path.Combine(Folder, file), "line");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Logging:Remote:Path"] = Folder,
            ["Logging:Remote:Filename"] = "Remote",
            ["Logging:Remote:RetentionInDays"] = days,
        }).Build();

        var next = await new CleanupRun(configuration).RunAsync();

        // Both the 5-day and the 0-day cases expect the same next run of one day.
        Assert.Equal(TimeSpan.FromDays(1), next);
        // The surviving keys are sorted before the comparison, so each kept array must be written
        // in sorted order.
        Assert.Equal(kept, files.Where(f => File.Exists(Path.Combine(Folder, f.Value))).Select(f => f.Key).Order());
    }

    private class CleanupRun(IConfiguration configuration) : RemoteLoggerCleanupTask(configuration)
    {
        /// <summary>
        /// The run is given the current time with a zero offset and a token that is never
        /// cancelled.
        /// </summary>
        public Task<TimeSpan?> RunAsync() => OnRunAsync(new ApplicationMoment(DateTimeOffset.Now, TimeSpan.Zero), CancellationToken.None);
    }
}
