using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ServerSentEvents.Tests;

[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}

/// <summary>
/// The back-end program run in the test process through its own entry point, with its own
/// settings (Urls on a free port); Services is its container.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public string Events => Url + "/api/v1/events";
    public IServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Urls", Url);
        Environment.SetEnvironmentVariable("Logging__File__IsEnabled", "false");
        Environment.SetEnvironmentVariable("MessageBus__Server__Addresses__0", $"tcp://127.0.0.1:{FreePort()}");
        var entryPoint = Assembly.Load("BackEnd").EntryPoint!;
        new Thread(() => entryPoint.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();
        await WaitForHttpAsync(Url);
        Services = Platform.ServiceHost.ServiceProvider;
    }

    public Task DisposeAsync()
    {
        Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        Environment.ExitCode = 0;
        return Task.CompletedTask;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitForHttpAsync(string url)
    {
        using var client = new HttpClient();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                await client.GetAsync(url);
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Sends until the expected item arrives (a stream opens, or a subscription reaches the server,
    /// a little after the call that asks for it); every item read is kept in the list.
    /// </summary>
    public static async Task SendUntilReceivedAsync(Func<Task> send, ChannelReader<string> received, string expected, List<string> seen)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            await send();
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            try
            {
                while (true)
                {
                    var item = await received.ReadAsync(wait.Token);
                    seen.Add(item);
                    if (item == expected)
                        return;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        Assert.Fail($"\"{expected}\" did not arrive; seen: {string.Join(", ", seen)}");
    }
}

/// <summary>
/// A second instance of the program as a process of its own, with settings in its environment.
/// </summary>
public sealed class ProgramProcess : IDisposable
{
    private readonly Process Process;
    private readonly string DatabaseFile;

    public ProgramProcess(Dictionary<string, string> settings)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        info.Environment["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{ProgramFixture.FreePort()}";
        // Its own database file, apart from other runs of the program in the same directory.
        DatabaseFile = Path.Combine(Path.GetTempPath(), $"sse-proxy-{Guid.NewGuid():N}.db");
        info.Environment["Database__ConnectionString"] = $"Data Source={DatabaseFile}";
        foreach (var setting in settings)
            info.Environment[setting.Key] = setting.Value;
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
        Process = Process.Start(info)!;
        Process.StandardInput.Close();
        Process.OutputDataReceived += (_, _) => { };
        Process.ErrorDataReceived += (_, _) => { };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.Dispose();
        File.Delete(DatabaseFile);
    }
}
