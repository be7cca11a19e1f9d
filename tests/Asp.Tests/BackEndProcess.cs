using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Asp.Tests;

/// <summary>
/// The back-end program (BackEnd/) as the README starts it: its built assembly run with dotnet on a
/// free port, with the given environment on top of its settings.
/// </summary>
public sealed class BackEndProcess : IDisposable
{
    private readonly Process Process;
    private readonly StringBuilder Lines = new();

    public BackEndProcess(Dictionary<string, string> environment, params string[] arguments)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        Url = $"http://127.0.0.1:{FreePort()}";
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in environment)
            info.Environment[key] = value;
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add(Url);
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

    public string Url { get; }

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

    /// <summary>Sends the request once the program answers (a fresh request per attempt).</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, Func<HttpRequestMessage> request)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            try
            {
                return await client.SendAsync(request());
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until && !Process.HasExited)
            {
                await Task.Delay(100);
            }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
            Process.Kill();
        Process.Dispose();
    }
}
