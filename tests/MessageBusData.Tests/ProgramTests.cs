using System.Diagnostics;
using System.Net;

namespace MessageBusData.Tests;

public class ProgramTests
{
    /// <summary>
    /// The program (BackEnd/) started as it runs, on free ports.
    /// </summary>
    private static Process StartProgram(int httpPort, out Func<string> output)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var directory = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "BackEnd", "bin", bin.Parent.Name, bin.Name);
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.Environment["Logging__File__IsEnabled"] = "false";
        info.Environment["MessageBus__Server__Addresses__0"] = $"tcp://127.0.0.1:{Node.FreePort()}";
        info.ArgumentList.Add(Path.Combine(directory, "BackEnd.dll"));
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add($"http://127.0.0.1:{httpPort}");
        var process = Process.Start(info)!;
        var lines = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (lines) lines.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (lines) lines.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        output = () => { lock (lines) return lines.ToString(); };
        return process;
    }

    [Fact]
    public async Task Program_AcceptsABusPeerOverWebSocketOnItsHttpPort_AndAnswersPlainRequestsThere400()
    {
        var httpPort = Node.FreePort();
        using var program = StartProgram(httpPort, out var output);
        try
        {
            using var http = new HttpClient();
            HttpResponseMessage? plain = null;
            for (var attempt = 0; plain == null; attempt++)
            {
                try { plain = await http.GetAsync($"http://127.0.0.1:{httpPort}/bus"); }
                catch (HttpRequestException) when (attempt < 200 && !program.HasExited) { await Task.Delay(100); }
            }
            Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);

            await using var peer = new Node("peer", false, ("MessageBus:Clients:main:Addresses:0:0", $"ws://127.0.0.1:{httpPort}/bus"));
            await Node.WaitUntilAsync(() => output().Contains("Accepted incoming connection WS") && peer.Bus.GetTransports().Length == 1, "the WebSocket bus connection");
        }
        catch (Exception e)
        {
            throw new Exception(output(), e);
        }
        finally
        {
            if (!program.HasExited) program.Kill();
        }
    }
}
