/*
 * Runs a built program with dotnet as a child process and collects its standard output and error
 * into one locked buffer. Each instance gives the program its own free ports and a temp database
 * through environment variables, and the caller's values are applied after these. Tests poll
 * Output through WaitForAsync and use SendAsync or GetAsync to retry HTTP until the server
 * listens. Dispose kills the process tree and then deletes the database and the files that share
 * its name prefix.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A built program of this repository (BackEnd/, or an example) run with dotnet as a process, its output read line
/// by line. Each run has HTTP, bus and DNS ports, a database file and no log file of its own, so runs go side by
/// side; the given environment and arguments come on top.
/// </summary>
public sealed class RunningProgram : IDisposable
{
    private readonly Process Process;
    /// <summary>
    /// The output and error callbacks can run on different threads, so every read and write of this
    /// buffer takes its lock.
    /// </summary>
    private readonly StringBuilder Lines = new();
    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits, no hyphens) keeps each run's database apart from
    /// the others.
    /// </summary>
    private readonly string Database = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}.db");

    public RunningProgram(string project, string assembly, IDictionary<string, string>? environment, params string[] arguments)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Example: from a base directory R/tests/T/bin/C/F, the five Parent steps reach R, and the
        // configuration C and framework F are reused, giving R/<project>/bin/C/F. This depends on
        // the test binaries sitting exactly that deep.
        var directory = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, project, "bin", bin.Parent.Name, bin.Name);
        // Standard input is redirected only so that it can be closed after the start, which gives
        // the program end-of-input.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Url, BusPort and DnsPort are property initializers, which run before the constructor
        // body, so their ports are already chosen here. Double underscores in the names map to ':'
        // section separators in .NET configuration.
        info.Environment["Urls"] = Url;
        info.Environment["Logging__File__IsEnabled"] = "false";
        info.Environment["Database__ConnectionString"] = $"Data Source={Database}";
        info.Environment["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{BusPort}";
        info.Environment["Dns__Server__Addresses__0"] = $"udp:127.0.0.1:{DnsPort}";
        info.Environment["Dns__Client__Servers__0"] = $"127.0.0.1:{DnsPort}";
        // The caller's entries come after the defaults, so they can replace any of them. A null
        // environment counts as empty.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;
        // The program's dll is the first argument to dotnet, and the caller's arguments follow it.
        info.ArgumentList.Add(Path.Combine(directory, assembly));
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        Process = new Process { StartInfo = info };
        // Data is null when a stream ends, and Add drops null lines.
        Process.OutputDataReceived += (_, e) => Add(e.Data);
        Process.ErrorDataReceived += (_, e) => Add(e.Data);
        Process.Start();
        Process.StandardInput.Close();
        // Asynchronous line reading can only begin after Start.
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    /// <summary>The back-end program, with the environment on top of its settings.</summary>
    public static RunningProgram Start(IDictionary<string, string> environment, params string[] arguments) => new("BackEnd", "BackEnd.dll", environment, arguments);

    public static RunningProgram Start(params string[] arguments) => Start(new Dictionary<string, string>(), arguments);

    /// <summary>
    /// Each instance picks its three ports once, when it is created.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public int BusPort { get; } = FreePort();
    public int DnsPort { get; } = FreePort();
    public int Id => Process.Id;
    public bool HasExited => Process.HasExited;

    public string Output
    {
        get
        {
            // Returns a copy of the buffer taken under the lock, so a caller never sees a
            // half-written append.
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
        // Polls every 100 ms for up to 60 seconds. It fails early if the process has exited,
        // because the text can no longer appear, and the failure message includes the whole
        // output.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(60);
        while (!Output.Contains(text))
        {
            Assert.False(DateTime.UtcNow > until || Process.HasExited, $"no \"{text}\" in:\n{Output}");
            await Task.Delay(100);
        }
    }

    public async Task<int> ExitCodeAsync()
    {
        // WaitAsync throws TimeoutException if the process is still running after 60 seconds, so
        // ExitCode is read only once the process has exited.
        await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return Process.ExitCode;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. Disposing the listener on return releases the
        // port for the program to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Sends the request once a server answers at its address (a fresh request per attempt).</summary>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient client, Func<HttpRequestMessage> request)
    {
        // Only HttpRequestException is retried, for example connection refused before the server
        // listens. Once the 30-second deadline passes, the filter turns false and the exception
        // reaches the caller.
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            try
            {
                // The factory makes a new message for each attempt because HttpClient will not
                // send the same HttpRequestMessage twice.
                return await client.SendAsync(request());
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until)
            {
                await Task.Delay(100);
            }
        }
    }

    public static Task<HttpResponseMessage> GetAsync(HttpClient client, string url) => SendAsync(client, () => new HttpRequestMessage(HttpMethod.Get, url));

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        if (!Process.HasExited)
            Process.Kill(true);
        // Waiting without a timeout also lets the redirected readers drain, so no callback appends
        // to the buffer after disposal.
        Process.WaitForExit();
        Process.Dispose();
        // The trailing wildcard also removes files whose names begin with the database file name,
        // such as side files written next to it.
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(Database) + "*"))
            File.Delete(file);
    }
}
