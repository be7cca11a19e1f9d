using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Platform.MessageBus.Models;

namespace MessageBus.Tests;

public class ProgramTests
{
    /// <summary>
    /// The back-end program (BackEnd/) run as a process, its bus server on a free port.
    /// </summary>
    private static Process StartProgram(int busPort)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var directory = Path.Combine(root, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add($"http://127.0.0.1:{Node.FreePort()}");
        info.ArgumentList.Add("--MessageBus:Server:Addresses:0");
        info.ArgumentList.Add($"tcp://127.0.0.1:{busPort}");
        var process = Process.Start(info)!;
        process.StandardInput.Close();
        process.OutputDataReceived += (_, e) => { if (Environment.GetEnvironmentVariable("BUS_TRACE") is string path) lock (typeof(TraceProvider)) File.AppendAllText(path, "PROGRAM " + e.Data + "\n"); };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    [Fact]
    public async Task Program_RunsABusNodeFromItsSettings_ThatTakesANodesRegistrationAndReportsIt()
    {
        var port = Node.FreePort();
        using var program = StartProgram(port);
        try
        {
            await using var node = new Node("client", ("MessageBus:Clients:program:Addresses:0:0", $"tcp://127.0.0.1:{port}"));
            node.Bus.SetLocalTopics(Topics.Echo, null);
            // The program's connection report lists what it learned over the link and its own node.
            ConnectionReport[]? report = null;
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (report == null || !report.Any(r => r.TransportName != null && r.Registrations!.Any(h => h.HostFullName == node.Name)))
            {
                Assert.False(DateTime.UtcNow > until || program.HasExited, "no report from the program");
                await Task.Delay(200);
                var next = node.Bus.IncomingReport.Take(1).Timeout(TimeSpan.FromSeconds(1)).ToTask();
                node.Bus.RequestReport();
                try { report = (await next).GetContent<ConnectionReport[]>(); } catch (TimeoutException) { }
            }

            Assert.Contains(report, r => r.TransportName == null && r.Registrations!.Single().HostFullName.StartsWith("BackEnd"));
        }
        finally
        {
            program.Kill();
        }
    }
}
