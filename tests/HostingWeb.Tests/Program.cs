using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;

namespace HostingWeb.Tests;

/// <summary>
/// The back-end program (BackEnd/) as it runs: its built assembly started with dotnet, its
/// output read line by line.
/// </summary>
internal sealed class Program : IDisposable
{
    private readonly Process Process;
    private readonly StringBuilder Lines = new();
    private readonly string Database = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}.db");

    private Program(params string[] arguments)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = bin.Parent!.Name;
        var root = bin.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, "BackEnd", "bin", configuration, bin.Name);
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The program's own log file (under /var/log by default) is not the test's concern.
        info.Environment["Logging__File__IsEnabled"] = "false";
        // Each run has a database of its own: runs started together would race to create one file.
        info.Environment["Database__ConnectionString"] = $"Data Source={Database}";
        // Each run's bus node listens on a port of its own.
        info.Environment["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{FreePort()}";
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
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

    public static Program Start(params string[] arguments) => new(arguments);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string Output
    {
        get
        {
            lock (Lines)
                return Lines.ToString();
        }
    }

    public int Id => Process.Id;

    private void Add(string? line)
    {
        if (line != null)
            lock (Lines)
                Lines.AppendLine(line);
    }

    public async Task WaitForAsync(string text)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (!Output.Contains(text))
        {
            Assert.False(DateTime.UtcNow > until || Process.HasExited, $"no \"{text}\" in:\n{Output}");
            await Task.Delay(100);
        }
    }

    public async Task<int> ExitCodeAsync()
    {
        await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return Process.ExitCode;
    }

    public static async Task<HttpResponseMessage> GetAsync(HttpClient client, string url)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await client.GetAsync(url);
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.Dispose();
        File.Delete(Database);
    }
}
