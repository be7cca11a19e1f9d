using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EntityFramework.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Program_CreatesItsDatabase_SavesAndReadsANote_AndItsReadCacheLoadsIt()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        var data = Directory.CreateTempSubdirectory("backend-data").FullName;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        foreach (var argument in new[] { Path.Combine(directory, "BackEnd.dll"), "--urls", $"http://127.0.0.1:{port}", "--Database:ConnectionString", $"Data Source={Path.Combine(data, "backend.db")}" })
            info.ArgumentList.Add(argument);
        var output = new StringBuilder();
        var loaded = new TaskCompletionSource();
        using var process = new Process { StartInfo = info };
        DataReceivedEventHandler add = (_, e) =>
        {
            lock (output) output.AppendLine(e.Data);
            if (e.Data?.Contains("Note cache loaded") == true) loaded.TrySetResult();
        };
        process.OutputDataReceived += add;
        process.ErrorDataReceived += add;
        try
        {
            process.Start();
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }

        lock (output)
        {
            Assert.Contains("Database ready: 1 notes", output.ToString());
            Assert.Contains("Note cache loaded: 1 notes", output.ToString());
        }
        Assert.True(File.Exists(Path.Combine(data, "backend.db")));
        Directory.Delete(data, true);
    }
}
