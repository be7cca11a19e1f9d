/*
 * Runs the Avalonia example as its own process under xvfb-run and reads its standard output until
 * it reports the shown main window. It then ends the example and checks that the background task
 * ran and that the window title carried the host's text. StopExample kills only the example child
 * through /proc, so xvfb-run can stop its own X server. The whole process tree is killed only if
 * that does not end everything within 20 seconds.
 */
using System.Diagnostics;

namespace HostingAvalonia.Tests;

public class ExampleTests
{
    /// <summary>
    /// Upper bound for the example to start and show its window. If it takes longer, WaitAsync
    /// throws TimeoutException and the test fails.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(90);

    [Fact]
    public async Task Example_UnderXvfb_StartsThePlatformHost_AndShowsItsWindowWithTheViewModelFromTheHost()
    {
        // xvfb-run gives the example an X display of its own (-a: the first free one).
        var example = Path.Combine(AppContext.BaseDirectory, "AvaloniaHost.Example.dll");
        var start = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", example])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using var process = Process.Start(start)!;
        // Standard error is read to its end in the background so a full pipe cannot stall the
        // child. Its text is never checked.
        _ = process.StandardError.ReadToEndAsync();
        var output = new List<string>();
        try
        {
            var lines = ReadUntilAsync(process.StandardOutput, output, "Main window shown:");
            await lines.WaitAsync(Wait);
        }
        finally
        {
            StopExample(process);
            try
            {
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
            }
            catch (TimeoutException)
            {
                process.Kill(entireProcessTree: true);
            }
        }

        var text = string.Join("\n", output);
        Assert.Contains("Background task ran", text);
        Assert.Contains("Main window shown: Platform on Avalonia - Hello from the platform host", text);
    }

    /// <summary>
    /// Ends the example (the child of xvfb-run that runs it), so that xvfb-run stops its X server and
    /// removes the server's lock file.
    /// </summary>
    private static void StopExample(Process xvfbRun)
    {
        // The children file of the xvfb-run main thread lists its direct child PIDs separated by
        // spaces. Only the child whose command line names the example dll is killed.
        var children = File.ReadAllText($"/proc/{xvfbRun.Id}/task/{xvfbRun.Id}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var child in children.Where(c => File.ReadAllText($"/proc/{c}/cmdline").Contains("AvaloniaHost.Example.dll")))
        {
            Process.GetProcessById(int.Parse(child)).Kill();
        }
    }

    private static async Task ReadUntilAsync(StreamReader reader, List<string> output, string marker)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            output.Add(line);
            if (line.Contains(marker))
            {
                return;
            }
        }
        // Reached when standard output ends before the marker appears, so the failure message
        // shows everything the example printed.
        throw new Xunit.Sdk.XunitException("The example ended before its window was shown:\n" + string.Join("\n", output));
    }
}
