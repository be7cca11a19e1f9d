/*
 * Starts the back end once for every test in the collection and shares its address and one
 * HttpClient with those tests. InitializeAsync waits for the listening message before any test
 * reads Url.
 */
namespace OpenData.Tests;

/// <summary>
/// One run of the back end for all the tests here.
/// </summary>
public sealed class BackEndFixture : IAsyncLifetime
{
    private RunningProgram? Program;

    public string Url => Program!.Url;
    public string ODataUrl => $"{Url}/odata/v1";
    public HttpClient Client { get; } = new();

    public async Task InitializeAsync()
    {
        Program = RunningProgram.Start();
        // Waits for the program's listening message, so no test calls it before it accepts
        // connections.
        await Program.WaitForAsync("Now listening on");
    }

    public Task DisposeAsync()
    {
        Program?.Dispose();
        Client.Dispose();
        return Task.CompletedTask;
    }
}

[CollectionDefinition(nameof(BackEndCollection))]
public class BackEndCollection : ICollectionFixture<BackEndFixture>
{
}
