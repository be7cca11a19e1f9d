using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OpenData.Tests;

/// <summary>
/// A built program of this repository (BackEnd/ or an example) started with dotnet, its output read line by line.
/// </summary>
internal sealed class RunningProgram : IDisposable
{
    private readonly Process Process;
    private readonly StringBuilder Lines = new();

    public RunningProgram(string project, IDictionary<string, string> environment, params string[] arguments)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, project, "bin", bin.Parent.Name, bin.Name);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        foreach (var (name, value) in environment)
            info.Environment[name] = value;
        info.ArgumentList.Add(Path.Combine(directory, Path.GetFileName(project) is "BackEnd" ? "BackEnd.dll" : "Codegen.Example.dll"));
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        Process = new Process { StartInfo = info };
        Process.OutputDataReceived += (_, e) => Add(e.Data);
        Process.ErrorDataReceived += (_, e) => Add(e.Data);
        Process.Start();
        Process.StandardInput.Close();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Output
    {
        get
        {
            lock (Lines)
                return Lines.ToString();
        }
    }

    private void Add(string? line)
    {
        if (line != null)
            lock (Lines)
                Lines.AppendLine(line);
    }

    public async Task WaitForAsync(string text)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (!Output.Contains(text))
        {
            Assert.False(DateTime.UtcNow > until || Process.HasExited, $"no \"{text}\" in:\n{Output}");
            await Task.Delay(100);
        }
    }

    public async Task<int> ExitCodeAsync()
    {
        await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return Process.ExitCode;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.Dispose();
    }
}

/// <summary>
/// One run of the back end for all the tests here: its own HTTP and bus ports and its own SQLite file.
/// </summary>
public sealed class BackEndFixture : IAsyncLifetime
{
    private readonly string Database = Path.Combine(Path.GetTempPath(), $"opendata-{Guid.NewGuid():N}.db");
    private RunningProgram? Program;
    private readonly int DnsPort = RunningProgram.FreePort();

    public string Url { get; } = $"http://127.0.0.1:{RunningProgram.FreePort()}";
    public string ODataUrl => $"{Url}/odata/v1";
    public HttpClient Client { get; } = new();

    public async Task InitializeAsync()
    {
        Program = new RunningProgram("BackEnd", new Dictionary<string, string>
        {
            ["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{RunningProgram.FreePort()}",
            ["Database__ConnectionString"] = $"Data Source={Database}",
            // The program's DNS server listens on a port of its own too.
            ["Dns__Server__Addresses__0"] = $"udp:127.0.0.1:{DnsPort}",
            ["Dns__Client__Servers__0"] = $"127.0.0.1:{DnsPort}",
        }, "--urls", Url);
        await Program.WaitForAsync("Now listening on");
    }

    public Task DisposeAsync()
    {
        Program?.Dispose();
        Client.Dispose();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(Database) + "*"))
            File.Delete(file);
        return Task.CompletedTask;
    }
}

[CollectionDefinition(nameof(BackEndCollection))]
public class BackEndCollection : ICollectionFixture<BackEndFixture>
{
}
