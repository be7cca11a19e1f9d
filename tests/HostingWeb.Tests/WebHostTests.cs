/*
 * Runs a platform web host in process on a free local port with one background job and makes one
 * HTTP request. It then cancels the run token and expects the run to finish within five seconds,
 * with exit code 0 and the job recorded once.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Hosting;

namespace HostingWeb.Tests;

[Collection("Host")]
public class WebHostTests : IDisposable
{
    /// <summary>
    /// Resets the process-wide exit code after each test so one host's code cannot carry into the
    /// next test of the shared Host collection.
    /// </summary>
    public void Dispose() => Environment.ExitCode = 0;

    [Fact]
    public async Task WebHost_AnswersHttpOnItsUrl_RunsItsTask_AndEndsCleanlyWhenItsTokenIsCancelled()
    {
        var url = $"http://127.0.0.1:{RunningProgram.FreePort()}";
        var ran = new List<string>();
        var builder = PlatformWebApplication.CreateBuilder(typeof(WebHostTests).Assembly);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Urls"] = url });
        builder.Services.AddSingleton<IBackgroundTask>(new Job(_ => Task.CompletedTask, ran));
        var app = builder.BuildPlatform();
        using var stop = new CancellationTokenSource();

        var run = app.RunPlatformAsync(stop.Token);
        using var client = new HttpClient();
        var response = await RunningProgram.GetAsync(client, url);
        stop.Cancel();
        // The exit delays end with the token instead of throwing.
        await run.WaitAsync(TimeSpan.FromSeconds(5));

        // No part maps a route yet: the server itself answers.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal(["job"], ran);
        Assert.Equal(0, Environment.ExitCode);
    }
}
